namespace DalvaFen.Core.App;

/// <summary>
/// A progress snapshot of a running launcher operation.
/// </summary>
/// <param name="Kind">The operation this step belongs to.</param>
/// <param name="Step">What the operation is doing right now.</param>
/// <param name="BytesDone">Bytes transferred so far in this operation, if a byte total is known.</param>
/// <param name="BytesTotal">Total bytes expected, or 0 when the operation has no byte-based
/// progress to report (verifying, hashing, install, play).</param>
/// <param name="BytesPerSecond">Throughput, meaningful while downloading or installing; 0 otherwise.</param>
/// <param name="Remaining">Estimated time remaining, when it can be computed; null otherwise.</param>
/// <param name="Paused">Whether the operation is currently suspended (retry window, user pause,
/// or engine power suspend).</param>
public sealed record OperationProgress(
    OperationKind Kind,
    OperationStep Step,
    long BytesDone = 0,
    long BytesTotal = 0,
    double BytesPerSecond = 0,
    TimeSpan? Remaining = null,
    bool Paused = false)
{
    /// <summary>Whether pausing applies to this kind.</summary>
    public bool CanPause => Kind is
        OperationKind.Install or OperationKind.Update;

    /// <summary>Whether the ring can draw a <c>BytesDone / BytesTotal</c> line.</summary>
    public bool HasBytes => BytesTotal > 0;
}
