namespace DalvaFen.Core.Shell;

/// <summary>
/// The per-session single-instance lock: the mutex and the well-known event that a second
/// start signals.
/// </summary>
/// <remarks>
/// The named kernel objects are prefixed <c>Local\</c>, so the lock holds per session.
/// </remarks>
public static class SingleInstance
{
    /// <summary>
    /// The name used when nothing else is given.
    /// </summary>
    public const string DefaultName = "DalvaFen";

    private static readonly TimeSpan SignalWindow = TimeSpan.FromSeconds(3);

    private static readonly TimeSpan SignalRetryDelay = TimeSpan.FromMilliseconds(50);

    /// <summary>
    /// Takes the single-instance lock <c>Local\<paramref name="name"/>.Instance</c> without
    /// waiting, creates the well-known activation event <c>Local\<paramref name="name"/>.Activate</c>,
    /// and starts the listener thread. Returns <c>null</c> when another launcher holds the lock.
    /// </summary>
    public static IPrimaryInstance? TryBecomePrimary(string name, ILogger logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(logger);

        string mutexName = MutexName(name);
        string eventName = EventName(name);

        // The mutex is never waited on. Whether this start is first comes only from createdNew,
        // and the lock lasts while this handle stays open.
        Mutex mutex = new(initiallyOwned: false, mutexName, out bool createdNew);
        if (!createdNew)
        {
            // The lock is held. A matching activation event may exist or may not, but it is the
            // loser's to handle, never ours to create.
            mutex.Dispose();
            return null;
        }

        try
        {
            // AutoReset: each Set wakes the listener exactly once, and the event clears itself.
            // Outside Windows there is no named event, as SignalPrimaryAsync knows too.
            EventWaitHandle? activate = OperatingSystem.IsWindows()
                ? new(initialState: false, EventResetMode.AutoReset, eventName)
                : null;

            return new PrimaryInstance(mutex, activate, logger);
        }
        catch
        {
            // If the event cannot be created, the mutex handle is closed so a later start can
            // still become primary.
            mutex.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Gives the first start a short window to create <c>Local\<paramref name="name"/>.Activate</c>,
    /// then sets that event once, and returns whether the existing start answered.
    /// </summary>
    /// <remarks>
    /// Closes the activation event once set: that closes the handle this process opened, not
    /// the kernel object, which stays alive while the first start still holds it. A later start
    /// creates its own handle to the same event.
    /// </remarks>
    public static async Task<bool> SignalPrimaryAsync(string name, ILogger logger, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(logger);

        // Outside Windows no signal is attempted, and the caller gets false as if nobody answered.
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        string eventName = EventName(name);
        // The window covers the gap between the first start creating the mutex and creating the
        // event. At 50 ms per try this is about 60 attempts in 3 seconds.
        DateTime deadline = DateTime.UtcNow + SignalWindow;
        while (true)
        {
            if (EventWaitHandle.TryOpenExisting(eventName, out EventWaitHandle existing))
            {
                using (existing)
                {
                    existing.Set();
                }

                // Deliberately the only place where the activation event is ever set: a second
                // start that finds no event must exit having set nothing, so it does not leave
                // the event set behind it.
                logger.LogInformation("Another launcher is running in this session; asked it to show its window");
                return true;
            }

            if (DateTime.UtcNow >= deadline)
            {
                logger.LogWarning("Another launcher holds the single-instance lock but did not answer");
                return false;
            }

            // A cancelled token throws OperationCanceledException out of this delay instead of
            // returning false.
            await Task.Delay(SignalRetryDelay, cancellationToken).ConfigureAwait(false);
        }
    }

    private static string MutexName(string name) => $@"Local\{name}.Instance";

    private static string EventName(string name) => $@"Local\{name}.Activate";

    private sealed class PrimaryInstance : IPrimaryInstance
    {
        private readonly Mutex _mutex;

        private readonly EventWaitHandle? _activate;

        private readonly Thread _listener;

        private readonly ManualResetEvent _stop = new(initialState: false);

        private readonly ILogger _logger;

        private int _disposed;

        public PrimaryInstance(Mutex mutex, EventWaitHandle? activate, ILogger logger)
        {
            this._mutex = mutex;
            this._activate = activate;
            this._logger = logger;

            this._listener = new Thread(this.Listen)
            {
                IsBackground = true,
                Name = "Single-instance listener",
            };
            this._listener.Start();
        }

        public event EventHandler? ActivationRequested;

        private void Listen()
        {
            // WaitAny returns the lowest signalled index, so when stop and activate are both set,
            // stop wins. Index 1 is the activation event.
            WaitHandle[] handles = this._activate is null ? [this._stop] : [this._stop, this._activate];
            try
            {
                // The disposed check stops an activation that races with Dispose from raising the
                // event.
                while (WaitHandle.WaitAny(handles) == 1 && Volatile.Read(ref this._disposed) == 0)
                {
                    try
                    {
                        // The handler runs on the listener thread. Its exceptions are logged so
                        // that one failed show does not end the listener.
                        this.ActivationRequested?.Invoke(this, EventArgs.Empty);
                    }
                    catch (Exception e)
                    {
                        this._logger.LogError(e, "Showing the window for a second start failed");
                    }
                }
            }
            finally
            {
                // The listener disposes the handles it waits on only after its last wait, so
                // Dispose never closes a handle mid-wait. A loop left through the disposed check
                // waits for Dispose to set stop first, so that Set never meets a closed handle.
                this._stop.WaitOne();
                this._stop.Dispose();
                this._activate?.Dispose();
            }
        }

        public void Dispose()
        {
            // Interlocked.Exchange lets only the first call, from any thread, do the work.
            if (Interlocked.Exchange(ref this._disposed, 1) != 0)
            {
                return;
            }

            this._stop.Set();
            // Dispose called from a handler runs on the listener thread, and joining there would
            // wait forever. That loop exits once the handler returns, because _disposed is already
            // 1.
            if (!ReferenceEquals(Thread.CurrentThread, this._listener))
            {
                this._listener.Join();
            }

            // Closed after the listener has been told to stop and, off the listener thread, has
            // ended.
            this._mutex.Dispose();
        }
    }
}
