namespace DalvaFen.Core.Play;

/// <summary>Readiness of the local kit copy, expressed in the play layer's terms.</summary>
/// <remarks>
/// This is what the guarded launch sequence branches on, so a vanished local directory is a
/// distinct observation from a hash mismatch.
/// </remarks>
public enum KitStatus
{
    /// <summary>Every owned file matches its recorded hash and size.</summary>
    Ready,
    /// <summary>No completed receipt under this kit id: ensure-time hashing must be performed.</summary>
    NotInstalled,
    /// <summary>Receipt present but a file mismatched: rebuild before start.</summary>
    Changed,
    /// <summary>The local directory is gone while the root client receipt points at it.</summary>
    Vanished,
}
