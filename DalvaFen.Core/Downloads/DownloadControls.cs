namespace DalvaFen.Core.Downloads;

/// <summary>
/// The downloader's pause: a transfer runs under <see cref="Token"/>, which a pause cancels, and
/// waits in <see cref="WaitWhilePausedAsync"/> until Resume.
/// </summary>
public sealed class PauseController
{
    private readonly Lock _lock = new();
    private CancellationTokenSource _running = new();
    private TaskCompletionSource _resumed = NewResumed();

    public bool IsPaused { get; private set; }

    /// <summary>Cancelled when a pause begins; a new token after Resume.</summary>
    public CancellationToken Token
    {
        get
        {
            lock (_lock)
            {
                return _running.Token;
            }
        }
    }

    public void Pause()
    {
        CancellationTokenSource running;
        lock (_lock)
        {
            if (IsPaused)
            {
                return;
            }

            IsPaused = true;
            running = _running;
        }

        running.Cancel();
    }

    public void Resume()
    {
        TaskCompletionSource resumed;
        lock (_lock)
        {
            if (!IsPaused)
            {
                return;
            }

            IsPaused = false;
            _running = new CancellationTokenSource();
            resumed = _resumed;
            _resumed = NewResumed();
        }

        resumed.TrySetResult();
    }

    public Task WaitWhilePausedAsync(CancellationToken cancellationToken)
    {
        lock (_lock)
        {
            return IsPaused ? _resumed.Task.WaitAsync(cancellationToken) : Task.CompletedTask;
        }
    }

    private static TaskCompletionSource NewResumed() => new(TaskCreationOptions.RunContinuationsAsynchronously);
}

/// <summary>Holds the average transfer rate at the limit, on the injected clock.</summary>
public sealed class SpeedLimiter(TimeProvider time)
{
    /// <summary>Idle time beyond this is forgotten, so a pause does not buy a burst.</summary>
    private static readonly TimeSpan MaxCredit = TimeSpan.FromSeconds(1);

    private readonly Lock _lock = new();
    private long? _bytesPerSecond;
    private long _windowStart;
    private long _consumed;

    /// <summary>The limit, or null for unlimited.</summary>
    public long? BytesPerSecond
    {
        get
        {
            lock (_lock)
            {
                return _bytesPerSecond;
            }
        }
        set
        {
            lock (_lock)
            {
                _bytesPerSecond = value is > 0 ? value : null;
                _windowStart = 0;
            }
        }
    }

    /// <summary>How much to read at once: a quarter second's worth under a limit, at most <paramref name="max"/>.</summary>
    public int ChunkSize(int max)
    {
        var limit = BytesPerSecond;
        return limit is { } l ? (int)Math.Clamp(l / 4, 1, max) : max;
    }

    /// <summary>Counts <paramref name="bytes"/> and waits as long as the limit asks.</summary>
    public Task ConsumeAsync(int bytes, CancellationToken cancellationToken)
    {
        TimeSpan wait;
        lock (_lock)
        {
            if (_bytesPerSecond is not { } limit)
            {
                return Task.CompletedTask;
            }

            var now = time.GetTimestamp();
            var elapsed = _windowStart == 0 ? TimeSpan.Zero : time.GetElapsedTime(_windowStart, now);
            if (_windowStart == 0 || elapsed - TimeSpan.FromSeconds(_consumed / (double)limit) > MaxCredit)
            {
                _windowStart = now;
                _consumed = 0;
                elapsed = TimeSpan.Zero;
            }

            _consumed += bytes;
            wait = TimeSpan.FromSeconds(_consumed / (double)limit) - elapsed;
        }

        return wait > TimeSpan.Zero ? Task.Delay(wait, time, cancellationToken) : Task.CompletedTask;
    }
}

/// <summary>The figures of one download: bytes done, wire bytes for the speed, and the estimate.</summary>
public sealed class ProgressTracker(long total, TimeProvider time)
{
    private readonly Lock _lock = new();
    private long _done;
    private long _received;
    private long _lastReceived;
    private long _lastTimestamp = time.GetTimestamp();
    private double _speed;

    public long BytesTotal { get; } = total;

    public long BytesDone => Interlocked.Read(ref _done);

    public void AddDone(long bytes) => Interlocked.Add(ref _done, bytes);

    public void AddReceived(long bytes) => Interlocked.Add(ref _received, bytes);

    /// <summary>The figures now; the speed is a smoothed average of the wire bytes since the last snapshot.</summary>
    public DownloadProgress Snapshot(bool paused)
    {
        lock (_lock)
        {
            var now = time.GetTimestamp();
            var seconds = time.GetElapsedTime(_lastTimestamp, now).TotalSeconds;
            if (seconds > 0)
            {
                var received = Interlocked.Read(ref _received);
                var instant = (received - _lastReceived) / seconds;
                _speed = _speed == 0 ? instant : (0.7 * _speed) + (0.3 * instant);
                _lastReceived = received;
                _lastTimestamp = now;
            }

            var left = Math.Max(0, BytesTotal - BytesDone);
            TimeSpan? remaining = _speed > 0 ? TimeSpan.FromSeconds(left / _speed) : null;
            return new DownloadProgress(Math.Min(BytesDone, BytesTotal), BytesTotal, paused ? 0 : _speed, remaining, paused);
        }
    }
}
