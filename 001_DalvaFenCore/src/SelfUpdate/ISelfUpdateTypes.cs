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
