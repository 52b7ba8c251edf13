using DalvaFen.Core.Client;

namespace DalvaFen.Core.App;

/// <summary>Which step of an operation the progress bar reports.</summary>
public enum OperationStep
{
    // Shared by install, repair and update
    Checking,
    Downloading,
    Applying,
    Finishing,
    // Extra steps of the Play operation
    Kit,
    Config,
    DryRun,
    Verifying,
    StartingGame,
}

/// <summary>What the current operation is, if any.</summary>
public enum OperationKind
{
    Install,
    Update,
    Verify,
    StartGame,
}

/// <summary>Whether a signed manifest could be fetched or had to be refused.</summary>
/// <remarks>
/// Deliberately more than a flag: "not reachable" and "reachable but refused" differ in what the
/// user may do, and "not checked yet" is neither of them.
/// </remarks>
public enum ManifestCheck
{
    /// <summary>
    /// NotChecked is the zero value, so LauncherCheck and ClientCheck start as not checked without
    /// an explicit initialiser.
    /// </summary>
    NotChecked,
    Fetched,
    Rejected,
    NotReachable,
}

/// <summary>Whether the launcher could see its manifest servers in the last round.</summary>
/// <remarks>
/// Separate from <see cref="ReadinessState"/> so that the readiness decision and its tests stay
/// fixed when a status line is added.
/// </remarks>
public enum ConnectionState
{
    /// <summary>
    /// Unknown is the zero value, matching what ConnectionOf returns while neither check has been
    /// made.
    /// </summary>
    Unknown,
    Online,
    Partial,
    Offline,
}

/// <summary>Whether a signed client release was found and accepted.</summary>
public enum ReleaseStatus
{
    Accepted,
    NoneAccepted,
    NoTrustedKey,
}

/// <summary>Where a recorded failure happened.</summary>
public enum FailureContext
{
    Install,
    Update,
    Verify,
    Play,
    Release,
}

/// <summary>
/// Everything the user interface shows, as one immutable value: computed once per refresh, read at
/// any time, never half-built. A dozen independently settable properties would let the window
/// framework observe an inconsistent mixture - a state for one moment and a pair of folder labels
/// from another.
/// </summary>
public sealed record LauncherSnapshot
{
    /// <summary>True once a launcher process has been entered, false while it is still only starting.</summary>
    public bool Started { get; init; }
    /// <summary>
    /// Set explicitly because the enum's zero value is Busy; a snapshot built without a state asks
    /// for a folder instead.
    /// </summary>
    public ReadinessState State { get; init; } = ReadinessState.ChooseFolder;
    public bool GameRunning { get; init; }
    public bool PlayBlocked { get; init; }
    public OperationProgress? Operation { get; init; }
    public GameFolderInfo? GameFolder { get; init; }
    public string? RealmName { get; init; }
    public EngineFailure? LastFailure { get; init; }
    public bool LauncherUpdating { get; init; }
    public bool Refreshing { get; init; }

    /// <summary>Whether the launcher's own signed manifest could be read.</summary>
    public ManifestCheck LauncherCheck { get; init; }

    /// <summary>Whether the client's signed manifest could be read.</summary>
    public ManifestCheck ClientCheck { get; init; }

    /// <summary>The two checks folded into the one statement the window shows.</summary>
    public ConnectionState Connection => ConnectionOf(LauncherCheck, ClientCheck);

    /// <summary>The one place the two checks become a statement.</summary>
    /// <remarks>
    /// Explicit precedence: both files unreachable reads Offline, both files answering reads
    /// Online, a single unreachable file reads Partial, and Unknown remains when a check has not
    /// been made and nothing was unreachable.
    /// </remarks>
    public static ConnectionState ConnectionOf(ManifestCheck launcher, ManifestCheck client)
    {
        // A refusal still means the server answered, so Rejected counts as reached, just like
        // Fetched.
        static bool Reached(ManifestCheck check) => check is ManifestCheck.Fetched or ManifestCheck.Rejected;

        // Arms are tried in order: the Offline arm must come before the Partial test, which two
        // unreachable files would also match. Examples: (Rejected, Fetched) gives Online,
        // (NotReachable, NotChecked) gives Partial, (Fetched, NotChecked) gives Unknown.
        return (launcher, client) switch
        {
            // Neither file was reachable
            (ManifestCheck.NotReachable, ManifestCheck.NotReachable) => ConnectionState.Offline,
            // Both files produced a result - one of them may still be a refusal
            _ when Reached(launcher) && Reached(client) => ConnectionState.Online,
            // Exactly one file was unreachable: say so, without claiming that both paths are down
            _ when launcher == ManifestCheck.NotReachable || client == ManifestCheck.NotReachable => ConnectionState.Partial,
            _ => ConnectionState.Unknown,
        };
    }
    /// <summary>
    /// Set explicitly because the enum's zero value is Accepted; an unset snapshot must not claim
    /// an accepted release.
    /// </summary>
    public ReleaseStatus Release { get; init; } = ReleaseStatus.NoneAccepted;

    /// <summary>True while the friend's first-start notice has not been shown and cleared.</summary>
    public bool FirstStartNoticeOwed { get; init; }

    /// <summary>True while downloads are paused; read at the next object boundary.</summary>
    public bool DownloadsPaused { get; init; }

    /// <summary>The speed limit in bytes per second, or <c>null</c> when downloads run unlimited.</summary>
    public long? SpeedLimitBytesPerSecond { get; init; }

    /// <summary>
    /// True when the game was started by this launcher and exited within
    /// <see cref="GameSession.QuickExitThreshold"/>, so a missing client runtime or a corrupt
    /// local state reads as a failure instead of a silent close.
    /// </summary>
    public bool GameClosedQuickly { get; init; }

    /// <summary>The log file a quick exit points at, for the failure line; empty without one.</summary>
    public string PatcherLogPath { get; init; } = "";

    /// <summary>
    /// These stay empty rather than null until filled in, as PatcherLogPath does.
    /// </summary>
    public string LauncherVersion { get; init; } = "";
    public string LogsDirectory { get; init; } = "";
    public string LauncherLogPath { get; init; } = "";
}
