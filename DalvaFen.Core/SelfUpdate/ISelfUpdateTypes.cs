using DalvaFen.Core.Manifests;

namespace DalvaFen.Core.SelfUpdate;

public enum SelfUpdateStatus
{
    /// <summary>Portable / EXE run or a non-Windows host: the launcher is not installed.</summary>
    NotInstalled,

    /// <summary>Already on the latest launcher. Nothing to do.</summary>
    UpToDate,

    /// <summary>The manifest was not valid, so no decision could be made.</summary>
    InvalidManifest,

    /// <summary>Velopack's feed belongs to a different manifest.</summary>
    FeedMismatch,

    /// <summary>The package finished downloading but is not applied yet.</summary>
    Downloaded,

    /// <summary>The package did not match the expected hash or size.</summary>
    PackageCheckFailed,

    /// <summary>
    /// A failure not covered by the more specific statuses above, such as PackageCheckFailed.
    /// </summary>
    Failed,

    /// <summary>Nothing is staged or downloadable for apply.</summary>
    NothingToApply,

    /// <summary>Velopack is applying the update and will restart the launcher.</summary>
    Applying,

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

public enum UpdateKind
{
    None,
    Optional,
    Required,
    /// <summary>
    /// Kept apart from None so a bad manifest can be told from having no update.
    /// </summary>
    Invalid,
}

/// <summary>
/// What the launcher manifest asks of the running launcher: the kind, whether there is something to
/// install, the version it names, and why when the manifest could not be used.
/// </summary>
public sealed record UpdateDecision(UpdateKind Kind, bool UpdateAvailable, LauncherVersion? Target, string? Reason);
