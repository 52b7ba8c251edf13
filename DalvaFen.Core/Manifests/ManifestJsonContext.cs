namespace DalvaFen.Core.Manifests;

using System.Text.Json.Serialization;
using DalvaFen.Core.Manifests;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, WriteIndented = true)]
[JsonSerializable(typeof(ClientManifest))]
[JsonSerializable(typeof(LauncherManifest))]
internal sealed partial class ManifestJsonContext : JsonSerializerContext;
