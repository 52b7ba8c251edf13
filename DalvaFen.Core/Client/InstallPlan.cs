using DalvaFen.Core.Downloads;

namespace DalvaFen.Core.Client;

/// <summary>
///     What an install must do: the decision for every program file, and the owned files
///     that left the manifest.
/// </summary>
/// <param name="Files">The decision for each file in the program group.</param>
/// <param name="Drops">The previously owned paths that are no longer in the manifest.</param>
public sealed record InstallPlan(IReadOnlyList<PlannedFile> Files, IReadOnlyList<string> Drops)
{
    /// <summary>
    ///     The files that must be written, because they are missing or differ.
    /// </summary>
    public IEnumerable<PlannedFile> ToWrite => Files.Where(f => f.Action != PlanAction.Keep);

    /// <summary>
    ///     The content to download, one request per distinct hash.
    /// </summary>
    public IReadOnlyList<ObjectRequest> Objects => ToWrite
        .GroupBy(f => f.File.Sha256, StringComparer.Ordinal)
        .Select(g => new ObjectRequest(g.Key, g.First().File.Size))
        .ToList();

    /// <summary>
    ///     The bytes to download, each distinct content counted once.
    /// </summary>
    public long DownloadBytes => Objects.Sum(o => o.Size);

    /// <summary>
    ///     The bytes to write, each file counted.
    /// </summary>
    public long WriteBytes => ToWrite.Sum(f => f.File.Size);

    /// <summary>
    ///     Whether there is nothing to write and nothing to drop.
    /// </summary>
    public bool IsEmpty => !ToWrite.Any() && Drops.Count == 0;
}
