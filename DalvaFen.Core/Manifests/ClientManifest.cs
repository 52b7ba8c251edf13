namespace DalvaFen.Core.Manifests;

/// <summary>Where this program is listed among installed programs: the install key and the
/// display-name tags.</summary>
public sealed record ProgramSource(string InstallKey, IReadOnlyList<string> Tags)
{
    /// <summary>Whether <paramref name="other"/> is the same identity: the same key and the same
    /// tags in the same order.</summary>
    public bool SameAs(ProgramSource? other) =>
        other is not null
        && string.Equals(InstallKey, other.InstallKey, StringComparison.OrdinalIgnoreCase)
        && Tags is not null && other.Tags is not null
        && Tags.SequenceEqual(other.Tags, StringComparer.Ordinal);
}

/// <summary>
/// A client manifest: the record of one build, its groups, and everything needed to turn
/// the groups into installed files.
/// </summary>
public sealed record ClientManifest(
    int Schema,
    string Kind,
    string Channel,
    long Sequence,
    string MinimumLauncherVersion,
    int ClientBuild,
    string GameVersion,
    IReadOnlyList<FileGroup> Groups,
    KitSource KitSource,
    LaunchSettings Launch,
    IReadOnlyList<Realm> Realms,
    ManifestLinks Links)
{
    /// <summary>The only value a client manifest's <see cref="Kind"/> may carry.</summary>
    public const string KindValue = "client";

    /// <summary>The program source, or null when the manifest names none.</summary>
    public ProgramSource? ProgramSource { get; init; }

    /// <summary>The named group, or null.</summary>
    public FileGroup? Group(string id) => Groups.FirstOrDefault(g => g.Id == id);
}
