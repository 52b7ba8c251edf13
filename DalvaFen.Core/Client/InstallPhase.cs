namespace DalvaFen.Core.Client;

/// <summary>The phases of an install operation.</summary>
public enum InstallPhase
{
    /// <summary>
    /// Checking is the zero value, so an unset phase reads as Checking.
    /// </summary>
    Checking,
    Downloading,
    Applying,
    // The receipt, metadata and the recovery entry removal; kept briefly visible.
    Finishing,
}
