namespace DalvaFen.Core.Client;

/// <summary>
///     Behaviour of a client install beyond the content it writes.
/// </summary>
public sealed class ClientInstallerOptions
{
    /// <summary>
    ///     How long a single write waits for a locked file to be released before the whole
    ///     install fails. Antivirus scanners, the indexer and a just-closed game all hold
    ///     files for moments, so a write is retried rather than failing on the first attempt.
    /// </summary>
    public TimeSpan LockedFileRetryWindow { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>
    ///     The pause between attempts at a locked file.
    /// </summary>
    public TimeSpan LockedFileRetryDelay { get; init; } = TimeSpan.FromMilliseconds(250);
}
