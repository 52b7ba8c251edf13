namespace DalvaFen.Core.Play;

/// <summary>
/// Why a Play attempt failed, expressed as the projection the presentation layer needs to choose a
/// reason line. An enum rather than message substrings, so that a provider rewording its stderr can
/// never silently stop the loss-of-state guidance from appearing, and so a test keys on this
/// instead of on display text.
/// </summary>
public enum PlayFailureKind
{
    /// <summary>The game is still running from the chosen folder; its files are never overwritten.</summary>
    GameRunning,
    /// <summary>Another client task (install, repair, update or verification) owns the launcher state.</summary>
    Busy,
    /// <summary>Nothing installed under the pinned kit id.</summary>
    KitNotInstalled,
    /// <summary>The installed receipt no longer matches its ensure-time recorded hashes and size.</summary>
    KitChanged,
    /// <summary>The pinned kit directory vanished while the root client receipt still pointed at it.</summary>
    KitRemoved,
    /// <summary>The signed manifest was stale, tampered, or violated Core validation.</summary>
    InvalidManifest,
    /// <summary>The kit or the configuration template could not be prepared.</summary>
    Preparation,
    /// <summary>The patcher reported a failure.</summary>
    PatcherFailed,
    /// <summary>The patcher timeout was reached. Distinct from <see cref="PatcherFailed"/> so the
    /// presentation can choose its recovery wording.</summary>
    PatcherTimedOut,
    /// <summary>The patcher could not be started.</summary>
    PatcherNotStarted,
}
