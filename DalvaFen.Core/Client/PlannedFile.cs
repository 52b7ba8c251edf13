using DalvaFen.Core.Manifests;

namespace DalvaFen.Core.Client;

/// <summary>
///     One manifest file and what the install must do with it.
/// </summary>
/// <param name="File">The file as the manifest states it.</param>
/// <param name="Action">Whether the file is added, replaced or kept.</param>
public sealed record PlannedFile(ManifestFile File, PlanAction Action);
