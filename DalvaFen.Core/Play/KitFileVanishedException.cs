namespace DalvaFen.Core.Play;

/// <summary>
/// Thrown when a kit file disappears while the kit is being installed.
/// <see cref="KitStore.EnsureAsync"/> leaves the downloaded objects on disk when this is thrown.
/// </summary>
public sealed class KitFileVanishedException : Exception
{
    /// <summary>
    /// Full path of the missing file, or the path being worked on.
    /// </summary>
    public string? Path { get; init; }
}
