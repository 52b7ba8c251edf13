namespace DalvaFen.Core.Manifests;

/// <summary>A packaged asset a launcher manifest names: its name, hash, and exact size.</summary>
public sealed record PackageRef(string Name, string Sha256, long Size);

/// <summary>
/// A launcher manifest: the launcher's own update, its version, and the packages that carry it.
/// </summary>
public sealed record LauncherManifest(
    int Schema,
    string Kind,
    string Channel,
    long Sequence,
    string Version,
    string MinimumVersion,
    PackageRef FullPackage,
    PackageRef Setup)
{
    /// <summary>The only value a launcher manifest's <see cref="Kind"/> may carry.</summary>
    public const string KindValue = "launcher";
}
