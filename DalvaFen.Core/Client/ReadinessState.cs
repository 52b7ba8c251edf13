namespace DalvaFen.Core.Client;

/// <summary>The readiness states of the launcher interface.</summary>
public enum ReadinessState
{
    /// <summary>
    /// Busy is the zero value, so an unset state reads as Busy.
    /// </summary>
    Busy,
    LauncherUpdateRequired,
    ChooseFolder,
    RecoveryPending,
    Install,
    Repair,
    Update,
    CannotStart,
    Play,
}
