using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalvaFen.Core.Play;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, WriteIndented = true)]
[JsonSerializable(typeof(KitRecord))]
internal sealed partial class PlayJsonContext : JsonSerializerContext;
