namespace DalvaFen.Core.SelfUpdate;

/// <summary>
/// The outcome of a launcher self-update attempt.
/// </summary>
public enum SelfUpdateStatus
{
    /// <summary>
    /// The launcher already runs the selected version.
    /// </summary>
    UpToDate,

    /// <summary>
    /// An update is available (only returned by the non-applying check).
    /// </summary>
    Available,

    /// <summary>
    /// The launcher runs a development build that Velopack does not manage.
    /// </summary>
    Unmanaged,

    /// <summary>
    /// The update feed could not be reached; the offline start remains possible.
    /// </summary>
    FeedUnreachable,

    /// <summary>
    /// The update package could not be downloaded; the offline start remains possible.
    /// </summary>
    DownloadFailed,

    /// <summary>
    /// The update package could not be applied; a valid copy of the launcher remains.
    /// </summary>
    ApplyFailed,

    /// <summary>
    /// The update was applied, the launcher shut down and the new version restarted —
    /// or is the version that just restarted.
    /// </summary>
    Applied,

    /// <summary>
    /// The self-update gave up waiting for another launcher process; the launcher keeps
    /// running on the old version.
    /// </summary>
    TimedOut,
}

/// <summary>
/// The result of a self-update attempt: the status plus a message for the calling surface.
/// </summary>
/// <param name="Status">The outcome.</param>
/// <param name="Message">A short human-readable detail; never contains a raw exception.</param>
public sealed record SelfUpdateResult(SelfUpdateStatus Status, string? Message);
