/*
 * Coordinates the launcher's work. It loads cached manifests and settings, refreshes the launcher
 * and client manifests, may hand off to a self-update, and runs one install, verify or play
 * operation at a time behind a single gate. Each command goes through the SemaphoreSlim gate and
 * the lock-guarded fields. Facts such as the folder check, client file status, kit readiness and a
 * running game are gathered outside the lock and written back under it. After each change, Publish
 * rebuilds an immutable snapshot from those fields through the readiness evaluator and raises
 * SnapshotChanged. StartAsync has to run first: until it sets the started flag, window activation
 * does nothing, and the periodic refresh timer does not exist.
 */
using System.Globalization;
using DalvaFen.Core.Client;
using DalvaFen.Core.Downloads;
using DalvaFen.Core.Manifests;
using DalvaFen.Core.Play;
using DalvaFen.Core.SelfUpdate;
using DalvaFen.Core.Shell;
using DalvaFen.Core.Shell.Logging;
using Microsoft.Extensions.Logging;

namespace DalvaFen.Core.App;

/// <summary>
/// Owns everything the launcher does: what is checked, when, and why.
///
/// <para>The window layer only observes <see cref="Snapshot"/> and invokes commands.</para>
///
/// <para><b>The concurrency rules of this class</b>, which are easy to get wrong:</para>
///
/// <list type="number">
/// <item>There is one operation at a time. Every command is a no‑op while <c>_operation</c>
/// is set, and the busy flag and CancellationTokenSource are assigned in the same critical
/// section that checks them.</item>
/// <item>Settings are read, changed and written under <c>_settingsGate</c>, so a rapid
/// double change cannot lose the first one.</item>
/// <item>Events are raised on the thread where the snapshot changed; the window adapter is
/// responsible for getting them onto its synchronization context.</item>
/// </list>
/// </summary>
public sealed partial class LauncherEngine : IAsyncDisposable
{
    /// <summary>The conventional subfolder offered by <see cref="ChooseGameFolderAsync"/>'s callers.</summary>
    public const string SuggestedSubfolderName = "Gardelin";

    /// <summary>
    /// The collaborators the engine calls into: stores, downloader, manifest source, checkers,
    /// process probe, clock and self-updater. The disposables listed in Owned are disposed one by
    /// one in DisposeAsync.
    /// </summary>
    private readonly LauncherEngineParts _parts;
    /// <summary>
    /// Timing settings read by the engine: activation refresh gap, client manifest max age,
    /// shutdown wait, refresh interval and game session polling.
    /// </summary>
    private readonly LauncherEngineOptions _options;
    private readonly ILogger<LauncherEngine> _logger;

    // --------------------------------------------------------------------- state

    private readonly Lock _lock = new();
    /// <summary>
    /// Admits one piece of gated work at a time: startup, refreshes, folder choice, operations and
    /// the fact gather after a game ends. Background callers use WaitAsync(0), so they skip instead
    /// of queueing behind an operation. Whoever acquires it must release it, and
    /// RefreshUnderGateAsync releases on its caller's behalf.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Kept separate from the main gate because pause, resume and speed changes save settings while
    /// an operation holds that gate. It orders each read, change and save so that two quick changes
    /// are saved in sequence.
    /// </summary>
    private readonly SemaphoreSlim _settingsGate = new(1, 1);
    /// <summary>
    /// Cancelled once in DisposeAsync. It is linked into every command token and used on its own by
    /// background refreshes, game watchers and post-operation work.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Created once by StartTimer and disposed first in DisposeAsync, so no new tick queues a
    /// refresh during shutdown.
    /// </summary>
    private ITimer? _timer;

    /// <summary>
    /// Replaced as a whole record under the lock inside UpdateSettingsAsync. Readers copy the
    /// reference under the lock and then work with that copy.
    /// </summary>
    private LauncherSettings _settings;

    // Manifests, as fetched and accepted (or the cached copy until the first refresh).
    private ClientManifest? _client;
    /// <summary>
    /// Derived from the client manifest by SetClient, so it is null exactly when the client
    /// manifest is null.
    /// </summary>
    private ManifestIdPair? _ids;
    private LauncherManifest? _launcher;
    /// <summary>
    /// Stamped only when a client fetch succeeded. PlayBodyAsync compares it with
    /// ClientManifestMaxAge to decide whether to refetch before starting the game.
    /// </summary>
    private DateTimeOffset? _clientFetchedAt;
    /// <summary>
    /// Stamped at the start of every full refresh, whether or not it succeeds, so a failing network
    /// does not trigger a refresh on every window activation.
    /// </summary>
    private DateTimeOffset? _lastRefreshAt;
    /// <summary>
    /// Outcome of the last launcher manifest fetch, as classified by CheckOf.
    /// </summary>
    private ManifestCheck _launcherCheck;
    /// <summary>
    /// Outcome of the last client manifest fetch. NotReachable here makes PlayBodyAsync skip its
    /// refetch.
    /// </summary>
    private ManifestCheck _clientCheck;

    // Facts computed off‑thread and consulted by the readiness evaluator.
    private FolderCheckResult? _folder;
    /// <summary>
    /// Quick-check status of the accepted game folder. It is null when no folder is chosen or the
    /// folder was refused.
    /// </summary>
    private ClientCheckStatus? _clientStatus;
    /// <summary>
    /// Pins a Changed result from a full verify to the folder and files id it was made for.
    /// VerifyFoundChanges honours it only while both still match, so a new folder or a new release
    /// makes it irrelevant.
    /// </summary>
    private (string Folder, string FilesId)? _verifyFoundChanges;
    /// <summary>
    /// True only when the last kit quick check reported Ready. A failed kit check leaves it false.
    /// </summary>
    private bool _kitReady;
    /// <summary>
    /// Last dry-run record, loaded from disk at startup and replaced by each dry run that was not
    /// reported Busy.
    /// </summary>
    private DryRunRecord? _dryRun;
    /// <summary>
    /// True while the probe sees a process under the folder or a watcher follows a session.
    /// </summary>
    private bool _gameRunning;
    /// <summary>
    /// Set when a watcher task waits on a game session, so later fact gathers do not start a second
    /// watcher for the same game.
    /// </summary>
    private bool _followingGame;

    /// <summary>
    /// Non-null while an operation runs. Its presence makes IsBusy true and is reported in the
    /// snapshot.
    /// </summary>
    private OperationProgress? _operation;
    /// <summary>
    /// The running operation's linked source. Cancel reads it under the lock, and RunOperationAsync
    /// disposes it when it finishes.
    /// </summary>
    private CancellationTokenSource? _operationCts;
    /// <summary>
    /// Last failure. It is cleared when an operation starts or a folder is accepted, and RetryAsync
    /// dispatches on its Context.
    /// </summary>
    private EngineFailure? _failure;
    /// <summary>
    /// Set while a launcher self-update downloads or applies. Once the update is applying it stays
    /// true, and every command stays refused.
    /// </summary>
    private bool _launcherUpdating;
    /// <summary>
    /// True only while RefreshAndSelfUpdateAsync fetches manifests.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// Set when the game started but no game process followed. It is cleared by a new operation or
    /// a new folder.
    /// </summary>
    private bool _gameClosedQuickly;
    /// <summary>
    /// Most recent patcher log from a play or dry run. A result without a log keeps the previous
    /// path.
    /// </summary>
    private string? _patcherLog;
    /// <summary>
    /// Set by StartAsync. Window activation ignores the engine until this is true.
    /// </summary>
    private bool _started;

    /// <summary>
    /// Set once under the lock by DisposeAsync. IsBusy and background work check it before
    /// starting.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Last published snapshot, read by the Snapshot property.
    /// </summary>
    private LauncherSnapshot _snapshot;

    /// <summary>
    /// The constructor does synchronous work only: it loads settings, applies the stored speed
    /// limit and builds an initial snapshot without any manifest.
    /// </summary>
    public LauncherEngine(LauncherEngineParts parts, LauncherEngineOptions options, ILogger<LauncherEngine> logger)
    {
        _parts = parts ?? throw new ArgumentNullException(nameof(parts));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // Settings load synchronously here, so the first snapshot already carries the folder,
        // language and paused flag.
        _settings = _parts.SettingsStore.Load();
        // The stored limit is pushed to the downloader before any download can start.
        _parts.Downloader.SpeedLimitBytesPerSecond = _settings.DownloadSpeedLimitBytesPerSecond;
        lock (_lock)
        {
            // BuildSnapshot reads lock-guarded fields, so it runs under the lock even in the
            // constructor.
            _snapshot = BuildSnapshot();
        }
    }

    /// <summary>
    /// Raised from the calling thread with every snapshot. Handlers must not block and must
    /// not call back into the engine synchronously.
    /// </summary>
    public event EventHandler<LauncherSnapshot>? SnapshotChanged;

    /// <summary>
    /// Returns the last published snapshot. Reading it under the lock pairs with the write in
    /// Publish.
    /// </summary>
    public LauncherSnapshot Snapshot
    {
        get
        {
            lock (_lock)
            {
                return _snapshot;
            }
        }
    }

    // ------------------------------------------------------------------- startup

    /// <summary>
    /// Loads the cached manifests and settings, creates the first snapshot, then refreshes.
    /// Never throws for an offline state.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Startup stops either on the caller's token or when the engine is disposed.
        using var linked = Link(cancellationToken);
        var token = linked.Token;
        // Decided inside the try but acted on after the finally, because the install it triggers
        // needs the gate that startup still holds until then.
        var continuePaused = false;
        // A false result means the wait ended while the caller's own token was not cancelled.
        // Startup then returns without starting the timer.
        if (!await TryEnterGateAsync(token, cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        try
        {
            // Cache reads happen outside the lock. Only the assignments below are guarded.
            ClientManifest? cachedClient = _parts.Manifests.LoadCachedClient();
            LauncherManifest? cachedLauncher = _parts.Manifests.LoadCachedLauncher();
            DryRunRecord? record = _parts.DryRuns.Load();
            lock (_lock)
            {
                // SetClient also derives the files and kit ids from the cached manifest.
                SetClient(cachedClient);
                _launcher = cachedLauncher;
                _dryRun = record;
            }

            // The first facts come from the cached manifests, so the screen reflects the disk
            // before any network work.
            await GatherFactsAsync(token).ConfigureAwait(false);
            lock (_lock)
            {
                // Marked started before the network refresh, so the engine counts as started while
                // the refresh runs.
                _started = true;
            }

            // LogState reads the snapshot that GatherFactsAsync just published.
            LogState("from the cache");

            // A true result means the launcher update is applying. Returning here still runs the
            // finally, but it skips the timer and the paused-download resume, because the process
            // is expected to restart.
            if (await RefreshAndSelfUpdateAsync(token).ConfigureAwait(false))
            {
                return; // the launcher is being updated and will restart
            }

            // Facts are gathered again because the refresh may have replaced the manifests and
            // their ids.
            await GatherFactsAsync(token).ConfigureAwait(false);
            LogState("after the refresh");

            // Continue a paused download after a restart. The flag survives only while the
            // readiness state would still let the launcher download — every reason to stop
            // (game running, updating the launcher, nothing to install) clears it for good.
            lock (_lock)
            {
                // Facts reads guarded fields, so the evaluation stays under the lock. For example,
                // a stored paused flag with state Update and no running game keeps the flag, while
                // state Play, or a game running, clears it.
                var state = ReadinessEvaluator.Evaluate(Facts(operationRunning: false));
                continuePaused = _settings.DownloadsPaused && state is ReadinessState.Install
                    or ReadinessState.Update or ReadinessState.Repair;
                continuePaused = continuePaused && !_gameRunning;
            }

            // Snapshot.DownloadsPaused mirrors the stored settings flag, so the persisted flag is
            // cleared only when it is actually set.
            if (!continuePaused && Snapshot.DownloadsPaused)
            {
                await UpdateSettingsAsync(s => s with { DownloadsPaused = false }, token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The startup timeout wins; keep the offline snapshot already on screen.
            return;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Non-cancellation failures are logged, and startup still finishes, starts the timer
            // and publishes.
            _logger.LogError(ex, "Startup failed");
        }
        finally
        {
            lock (_lock)
            {
                // Repeated here so that a startup that failed partway still counts as started.
                _started = true;
            }

            // The gate is released before Publish, so snapshot handlers run with the gate free.
            _gate.Release();
            Publish();
        }

        // Reached only when the try block completed or failed with a non-cancellation exception.
        // The cancellation and self-update returns skip the timer.
        StartTimer();

        if (continuePaused)
        {
            _logger.LogInformation("Continuing the paused download from the last run");
            // Pausing first means the new operation's initial snapshot, which copies
            // Downloader.IsPaused, starts out shown as paused.
            _parts.Downloader.Pause();
            // The resumed install is bound only to the engine lifetime. Forget logs any fault it
            // ends with.
            Forget(InstallAsync(CancellationToken.None));
        }
    }

    // ------------------------------------------------------------------- commands

    /// <summary>Checks for launcher and client updates once; never installs anything.</summary>
    public async Task RefreshAsync(CancellationToken cancellationToken)
    {
        // This early check avoids creating a linked source while busy. RefreshUnderGateAsync
        // checks again once it holds the gate.
        if (IsBusy())
        {
            return;
        }

        using var linked = Link(cancellationToken);
        if (!await TryEnterGateAsync(linked.Token, cancellationToken).ConfigureAwait(false))
        {
            return;
        }
        // RefreshUnderGateAsync releases the gate in its own finally, so this method must not
        // release it.
        await RefreshUnderGateAsync(linked.Token, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Called on window activation; refreshes only when the last refresh is old enough.</summary>
    public void NotifyWindowActivated()
    {
        DateTimeOffset? last;
        lock (_lock)
        {
            // Activation before startup finished, or after disposal, never triggers a refresh.
            if (!_started || _disposed)
            {
                return;
            }
            last = _lastRefreshAt;
        }

        // For example, with a gap of five minutes, a refresh three minutes ago is skipped, a
        // refresh six minutes ago refreshes again, and a missing timestamp always refreshes.
        if (last is null || _parts.Time.GetUtcNow() - last >= _options.ActivationRefreshGap)
        {
            // BackgroundRefreshAsync only tries the gate, so activation during an operation does
            // nothing.
            Forget(BackgroundRefreshAsync());
        }
    }

    /// <summary>
    /// Accepts a game folder, persists it, and re‑checks it. The decision itself lives in
    /// the folder rules.
    /// </summary>
    public async Task<FolderChoice> ChooseGameFolderAsync(string folder, CancellationToken cancellationToken)
    {
        if (IsBusy())
        {
            // A choice with neither a check nor a suggestion tells the caller that nothing was
            // decided.
            return new FolderChoice(null, null);
        }

        using var linked = Link(cancellationToken);
        var token = linked.Token;
        if (!await TryEnterGateAsync(token, cancellationToken).ConfigureAwait(false))
        {
            return new FolderChoice(null, null);
        }
        try
        {
            // Checked again after the gate is acquired, because disposal or a launcher update can
            // begin while this call waits.
            if (IsBusy())
            {
                return new FolderChoice(null, null);
            }

            FolderCheckResult check = _parts.FolderRules.Check(folder);
            if (!check.Accepted)
            {
                string? suggestion = null;
                // Only a non-empty folder gets a suggestion. The same rules are applied to the
                // folder combined with SuggestedSubfolderName, and that path is offered only if it
                // would be accepted.
                if (check.Refusal == FolderRefusal.NotEmpty)
                {
                    var sub = _parts.FolderRules.Check(Path.Combine(check.Folder, SuggestedSubfolderName));
                    suggestion = sub.Accepted ? sub.Folder : null;
                }

                _logger.LogInformation("Folder {Folder} refused: {Refusal}", check.Folder, check.Refusal);
                return new FolderChoice(check, suggestion);
            }

            _logger.LogInformation("Game folder set to {Folder} ({Kind})", check.Folder, check.Kind);
            // Accepting a folder also clears the paused-download flag, so a download paused for
            // the old folder is not continued in the new one.
            await UpdateSettingsAsync(s => s with
            {
                GameFolder = check.Folder,
                DownloadsPaused = false,
            }, token).ConfigureAwait(false);
            lock (_lock)
            {
                // The failure, the quick-close notice and the verify result all belonged to the
                // previous folder.
                _failure = null;
                _gameClosedQuickly = false;
                _verifyFoundChanges = null;
            }

            // Gathered right away, so the returned choice is followed by a snapshot with the new
            // folder's status.
            await GatherFactsAsync(token).ConfigureAwait(false);
            return new FolderChoice(check, null);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Cancellation that did not come from the caller's token ends quietly with an empty
            // choice.
            return new FolderChoice(null, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Choosing the game folder {Folder} failed", folder);
            return new FolderChoice(null, null);
        }
        finally
        {
            // Every path that acquired the gate releases it here and then publishes.
            _gate.Release();
            Publish();
        }
    }

    /// <summary>Performs the first installation or an update, depending on what readiness says.</summary>
    public Task InstallAsync(CancellationToken cancellationToken)
    {
        // Readiness is read without the gate only to pick the labels. Any state other than
        // Install, such as Repair, runs as an Update with FailureContext.Update.
        ReadinessState state;
        lock (_lock)
        {
            state = ReadinessEvaluator.Evaluate(Facts(operationRunning: false));
        }

        var kind = state == ReadinessState.Install ? OperationKind.Install : OperationKind.Update;
        var context = state == ReadinessState.Install ? FailureContext.Install : FailureContext.Update;
        // RunOperationAsync does its own busy check and gate handling around the body.
        return RunOperationAsync(kind, context, InstallBodyAsync, cancellationToken);
    }

    /// <summary>Checks that the files on disk are exactly those the release describes.</summary>
    public Task VerifyAsync(CancellationToken cancellationToken) =>
        RunOperationAsync(OperationKind.Verify, FailureContext.Verify, VerifyBodyAsync, cancellationToken);

    /// <summary>Verifies, prepares the game config, and starts the game.</summary>
    public Task PlayAsync(CancellationToken cancellationToken) =>
        RunOperationAsync(OperationKind.StartGame, FailureContext.Play, PlayBodyAsync, cancellationToken);

    /// <summary>
    /// Records the first‑start notice for the current folder, so it is not shown again there.
    /// </summary>
    public async Task AcknowledgeFirstStartNoticeAsync(CancellationToken cancellationToken)
    {
        string? folder;
        lock (_lock)
        {
            // Only an accepted folder can be acknowledged. Otherwise the call returns without
            // saving.
            folder = _folder is { Accepted: true } ? _folder.Folder : null;
        }

        if (folder is null)
        {
            return;
        }

        // Any case-insensitive duplicate is removed before the folder is appended. For example, an
        // existing "C:\Game" plus a new "c:\game" leaves just "c:\game".
        await UpdateSettingsAsync(s => s with
        {
            FirstStartNoticeShown = [.. (s.FirstStartNoticeShown ?? []).Where(x => !string.Equals(x, folder, StringComparison.OrdinalIgnoreCase)), folder],
        }, cancellationToken).ConfigureAwait(false);
        Publish();
    }

    public async Task PauseAsync(CancellationToken cancellationToken)
    {
        lock (_lock)
        {
            // Proceeds only while an operation reports that it can pause, which also rules out
            // pausing with no operation running.
            if (_operation is not { CanPause: true })
            {
                return; // nothing to pause, or already paused
            }
        }

        // The downloader is paused before saving, so RefreshOperationPause reads the new paused
        // state when it copies Downloader.IsPaused.
        _parts.Downloader.Pause();
        await UpdateSettingsAsync(s => s with { DownloadsPaused = true }, cancellationToken).ConfigureAwait(false);
        // Copies the downloader's paused state into the running operation and publishes it.
        RefreshOperationPause();
    }

    public async Task ResumeAsync(CancellationToken cancellationToken)
    {
        // Resume has no guard. Without an operation, only the downloader and the stored flag
        // change, because UpdateOperation does nothing.
        _parts.Downloader.Resume();
        await UpdateSettingsAsync(s => s with { DownloadsPaused = false }, cancellationToken).ConfigureAwait(false);
        RefreshOperationPause();
    }

    public async Task SetSpeedLimitAsync(long? bytesPerSecond, CancellationToken cancellationToken)
    {
        // Zero, a negative value or null all mean no limit. For example, 0 or -5 become null,
        // while 1048576 stays.
        long? limit = bytesPerSecond is > 0 ? bytesPerSecond : null;
        // Applied to the downloader before the save, so it takes effect even if saving fails.
        _parts.Downloader.SpeedLimitBytesPerSecond = limit;
        await UpdateSettingsAsync(s => s with { DownloadSpeedLimitBytesPerSecond = limit }, cancellationToken).ConfigureAwait(false);
        Publish();
    }

    public Task SetLanguageAsync(string language, CancellationToken cancellationToken)
    {
        // Rejects null, empty and whitespace-only names before touching settings.
        ArgumentException.ThrowIfNullOrWhiteSpace(language);
        return UpdateSettingsAsync(s => s with { Language = language }, cancellationToken);
    }

    /// <summary>Cancels the running operation. Safe when nothing is running.</summary>
    public void Cancel()
    {
        CancellationTokenSource? cts;
        lock (_lock)
        {
            // The source is read under the lock but cancelled outside it, so cancellation
            // callbacks do not run while the lock is held.
            cts = _operationCts;
        }

        try
        {
            // RunOperationAsync disposes the source in its finally, and that can happen after the
            // read above.
            cts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The operation finished between the read and the cancel.
        }
    }

    /// <summary>Repeats the last operation that failed; performs a refresh otherwise.</summary>
    public Task RetryAsync(CancellationToken cancellationToken)
    {
        EngineFailure? failure;
        lock (_lock)
        {
            failure = _failure;
        }

        // A missing failure, or a Release context produced by ReleaseMissingException, falls
        // through to a refresh.
        return failure?.Context switch
        {
            FailureContext.Install or FailureContext.Update => InstallAsync(cancellationToken),
            FailureContext.Verify => VerifyAsync(cancellationToken),
            FailureContext.Play => PlayAsync(cancellationToken),
            _ => RefreshAsync(cancellationToken),
        };
    }

    public async ValueTask DisposeAsync()
    {
        lock (_lock)
        {
            // Only the first call proceeds. Later calls return at once.
            if (_disposed)
            {
                return;
            }
            _disposed = true;
        }

        if (_timer is not null)
        {
            // The timer is disposed before the lifetime is cancelled, so no new tick queues a
            // refresh.
            await _timer.DisposeAsync().ConfigureAwait(false);
        }

        // Every linked token fires, so running operations, refreshes and game watchers unwind.
        await _lifetime.CancelAsync().ConfigureAwait(false);

        // Waits for the current gate holder to finish. The gate is never released afterwards, so
        // it stays held once disposal has it.
        if (!await _gate.WaitAsync(_options.ShutdownWait).ConfigureAwait(false))
        {
            _logger.LogWarning("An operation did not stop within {Wait}; shutting down anyway", _options.ShutdownWait);
        }

        // Each owned object is disposed separately, so one failing disposal does not prevent the
        // rest.
        foreach (IDisposable owned in _parts.Owned)
        {
            try
            {
                owned.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Disposing {Type} failed", owned.GetType().Name);
            }
        }
    }

    // ------------------------------------------------------------------ operations

    private async Task RunOperationAsync(OperationKind kind, FailureContext context, Func<CancellationToken, Task> body, CancellationToken callerToken)
    {
        // This unlocked early check keeps a second command from queueing on the gate behind a
        // running operation.
        if (IsBusy())
        {
            return;
        }

        // This wait observes only the caller's token.
        await _gate.WaitAsync(callerToken).ConfigureAwait(false);

        CancellationTokenSource? cts = null;
        var cancelledByCaller = false;
        try
        {
            lock (_lock)
            {
                // Checked again under the lock after the gate is acquired, because disposal or a
                // launcher update may have begun while waiting.
                if (_disposed || _operation is not null || _launcherUpdating)
                {
                    return; // closed between the check and the acquire
                }
                // Linking the caller token with the lifetime token lets Cancel, the caller or
                // disposal stop the body.
                cts = CancellationTokenSource.CreateLinkedTokenSource(callerToken, _lifetime.Token);
                _operationCts = cts;
                // The operation starts at the Checking step with zero bytes. Paused is copied from
                // the downloader.
                _operation = new OperationProgress(kind, OperationStep.Checking, 0, 0, 0, null, _parts.Downloader.IsPaused);
                // A new operation clears the previous failure, so the screen no longer shows it.
                _failure = null;
                _gameClosedQuickly = false;
            }

            Publish();
            _logger.LogInformation("{Operation} started", kind);

            try
            {
                await body(cts.Token).ConfigureAwait(false);
                _logger.LogInformation("{Operation} finished", kind);
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                cancelledByCaller = callerToken.IsCancellationRequested;
                _logger.LogInformation("{Operation} cancelled", kind);
            }
            catch (Exception ex)
            {
                // ToFailure maps the exception type to a failure kind, a path and the launcher log
                // path.
                EngineFailure failure = ToFailure(context, ex);
                _logger.LogError(ex, "{Operation} failed: {Kind}: {Message}", kind, failure.Kind, failure.Message);
                lock (_lock)
                {
                    _failure = failure;
                }
            }

            lock (_lock)
            {
                // Cleared before the post-work, so IsBusy is false and the snapshots published
                // during the fact gather show no operation.
                _operation = null;
                _operationCts = null;
            }

            // Skipped during shutdown, because the settings save and fact gather would only be
            // cancelled.
            if (!_lifetime.IsCancellationRequested)
            {
                if (kind is OperationKind.Install or OperationKind.Update)
                {
                    // After any install or update, whether it finished, failed or was cancelled,
                    // the downloader is resumed and the stored paused flag is cleared, so the next
                    // start does not continue it.
                    _parts.Downloader.Resume();
                    if (Snapshot.DownloadsPaused)
                    {
                        await UpdateSettingsAsync(s => s with { DownloadsPaused = false }, _lifetime.Token).ConfigureAwait(false);
                    }
                }

                // Uses the lifetime token, so a caller timeout cannot cut the closing fact gather
                // short.
                await GatherFactsAsync(_lifetime.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            // The engine is shutting down; the operation is simply abandoned.
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Finishing {Operation} failed", kind);
        }
        finally
        {
            lock (_lock)
            {
                // Clears only this call's operation. After the early return under the lock, cts is
                // still null and nothing is cleared.
                if (ReferenceEquals(_operationCts, cts))
                {
                    _operation = null;
                    _operationCts = null;
                }
            }

            // Disposed after the field was cleared. Cancel may still hold the reference, which is
            // why it catches ObjectDisposedException.
            cts?.Dispose();
            _gate.Release();
            Publish();
        }

        // Caller cancellation propagates to a non‑command awaiter; command paths fire and forget.
        if (cancelledByCaller)
        {
            // Rethrown only after the gate is released and the state is published.
            callerToken.ThrowIfCancellationRequested();
        }
    }

    private async Task VerifyBodyAsync(CancellationToken token)
    {
        (ReadinessState state, string? folder, var running) = ReadState();
        // Verify without an accepted folder finishes as a success with nothing done.
        if (folder is null)
        {
            return; // No folder: the screen offers one to choose.
        }

        if (running)
        {
            // The Path set here is carried into the failure by ToFailure.
            throw new LauncherException(FailureKind.Files, "The game is running from this folder; close it first.") { Path = folder };
        }

        // SetStep also resets the byte counters and the rate.
        SetStep(OperationStep.Verifying);
        (ClientManifest? client, ManifestIdPair? ids) = Current();
        // A full verify against the current files id, which is null when no client manifest is
        // accepted.
        ClientCheckResult check = await _parts.Checker.VerifyAsync(folder, ids?.FilesId, token).ConfigureAwait(false);
        _logger.LogInformation("Verify of {Folder}: {Status}, problems: {Paths}", folder, check.Status, check.ProblemPaths);

        lock (_lock)
        {
            // Only a Changed status is recorded, together with the folder and files id. Any other
            // status clears an earlier record.
            _verifyFoundChanges = check.Status == ClientCheckStatus.Changed
                ? (folder, ids?.FilesId)
                : null;
        }

        // The kit check and dry run follow only when the files are up to date and a manifest with
        // ids is accepted.
        if (!check.IsUpToDate || client is null || ids is null)
        {
            return;
        }

        // Group throws a LauncherException if the manifest has no kit group, and that exception
        // becomes the verify failure.
        KitCheckResult kit = await _parts.Kits.QuickCheckAsync(ids.KitId, Group(client, GroupIds.Kit), token).ConfigureAwait(false);
        if (kit.Status != KitStatus.Ready)
        {
            _logger.LogInformation("Verify found the kit {Status} ({Path})", kit.Status, kit.Path);
            return; // Repairing the client does not replace the patcher.
        }

        SetStep(OperationStep.DryRun);
        // The boolean result is not used here. The saved record reaches readiness through the
        // DryRunFailed fact.
        await DryRunAsync(client, ids, folder, token).ConfigureAwait(false);
    }

    private async Task PlayBodyAsync(CancellationToken token)
    {
        bool refreshFirst;
        lock (_lock)
        {
            // Play does nothing while a game from the folder is already known to be running.
            if (_gameRunning)
            {
                _logger.LogInformation("Play ignored: a game runs from the folder");
                return; // A second launch would confuse the one already following itself.
            }

            // Play is refused until the first-start notice for the current folder has been
            // acknowledged.
            if (IsNoticeOwed())
            {
                _logger.LogWarning("Play ignored: the first-start notice has not been acknowledged");
                return;
            }
            // For example, with a ten-minute max age, a client fetched fifteen minutes ago is
            // refetched first, and so is one never fetched. The refetch is skipped when the last
            // client check was NotReachable.
            refreshFirst = _clientCheck != ManifestCheck.NotReachable &&
                           (_clientFetchedAt is null || _parts.Time.GetUtcNow() - _clientFetchedAt > _options.ClientManifestMaxAge);
        }

        SetStep(OperationStep.StartingGame);
        if (refreshFirst)
        {
            // This refreshes only the client manifest. It does not check for a launcher
            // self-update.
            await RefreshClientOnlyAsync(token).ConfigureAwait(false);
        }

        // Facts are gathered again because the refetch may have changed the ids, and a game may
        // have started.
        await GatherFactsAsync(token).ConfigureAwait(false);
        (ReadinessState state, string? folder, var running) = ReadState();
        // The game starts only when readiness says Play, no game is running and the folder is
        // accepted.
        if (state != ReadinessState.Play || running || folder is null)
        {
            _logger.LogInformation("Play stopped before the start: state {State}, game running {Running}", state, running);
            return;
        }

        (ClientManifest? client, ManifestIdPair? ids) = Current();
        _parts.Downloader.Resume();

        PlayResult result = await _parts.Play.PlayAsync(BuildPlayRequest(client!, ids!, folder), token).ConfigureAwait(false);
        _logger.LogInformation("Play: {Outcome}, failure {Failure}, exit code {ExitCode}, log {Log}",
            result.Outcome, result.Failure, result.ExitCode, result.LogPath);
        lock (_lock)
        {
            // Keeps the previous log path when this result has none.
            _patcherLog = result.LogPath ?? _patcherLog;
        }

        switch (result.Outcome)
        {
            case PlayOutcome.Started:
                // A started game with a session is followed until it ends. Without a session,
                // nothing is followed.
                if (result.Session is not null)
                {
                    Follow(result.Session);
                }
                break;
            case PlayOutcome.StartedButNoGame:
                lock (_lock)
                {
                    // The snapshot reports that the game closed quickly until the next operation
                    // or folder change.
                    _gameClosedQuickly = true;
                }
                break;
            case PlayOutcome.Failed:
                lock (_lock)
                {
                    // PlayFailure returns null for GameRunning, Busy, KitNotInstalled, KitChanged
                    // and a missing failure kind, so those outcomes leave no failure.
                    _failure = PlayFailure(result);
                }
                break;
        }
    }

    private async Task<bool> DryRunAsync(ClientManifest client, ManifestIdPair ids, string folder, CancellationToken token)
    {
        DryRunResult result = await _parts.Play.DryRunAsync(BuildPlayRequest(client, ids, folder), token).ConfigureAwait(false);
        // A Busy result is neither saved nor stored, and the method reports false.
        if (result.Failure == PlayFailureKind.Busy)
        {
            return false; // Something changed while this ran; its result is over‑ridden on purpose.
        }

        // The record is keyed by folder, files id and kit id. Facts counts a failed record only
        // while all three match the current values.
        var record = new DryRunRecord(folder, ids.FilesId, ids.KitId, result.Passed, result.LogPath, result.Failure);
        // Saved to disk, so StartAsync can load the last dry-run outcome on the next run.
        _parts.DryRuns.Save(record);

        lock (_lock)
        {
            _dryRun = record;
            _patcherLog = result.LogPath ?? _patcherLog;
        }

        if (result.Passed)
        {
            _logger.LogInformation("Dry run passed");
        }
        else
        {
            _logger.LogWarning("Dry run failed: {Failure}, exit code {ExitCode}, log {Log}",
                result.Failure, result.ExitCode, result.LogPath);
        }

        return result.Passed;
    }

    // -------------------------------------------------------------- background work

    private async Task BackgroundRefreshAsync()
    {
        // WaitAsync(0) only tries the gate. When another holder has it, this refresh is dropped,
        // not queued.
        if (_disposed || !await _gate.WaitAsync(0).ConfigureAwait(false))
        {
            return; // an operation is running, or the engine is closing
        }
        // Because the caller token is None, the cancellation filter in RefreshUnderGateAsync
        // always swallows a lifetime cancellation.
        await RefreshUnderGateAsync(_lifetime.Token, CancellationToken.None).ConfigureAwait(false);
    }

    private async Task RefreshUnderGateAsync(CancellationToken token, CancellationToken callerToken)
    {
        try
        {
            // When busy, the network is skipped and only facts are gathered. When the self-update
            // is applying, even the fact gather is skipped.
            if (IsBusy() || !await RefreshAndSelfUpdateAsync(token).ConfigureAwait(false))
            {
                await GatherFactsAsync(token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (!callerToken.IsCancellationRequested)
        {
            // The caller's timeout won.
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Refresh failed");
        }
        finally
        {
            // Releases the gate its caller acquired, so every caller must have entered the gate
            // first.
            _gate.Release();
            Publish();
        }
    }

    /// <summary>
    /// Fetches the manifests and, when the launcher must update, does so.
    /// Returns <c>true</c> when the update is being applied (the process will restart).
    /// </summary>
    private async Task<bool> RefreshAndSelfUpdateAsync(CancellationToken token)
    {
        lock (_lock)
        {
            _refreshing = true;
            // Stamped at the start, so a refresh that fails still counts toward the activation
            // gap.
            _lastRefreshAt = _parts.Time.GetUtcNow();
        }
        Publish();

        try
        {
            // Both fetches start before either is awaited, so they run concurrently.
            Task<ManifestRefresh<LauncherManifest>> launcherTask = _parts.Manifests.RefreshLauncherAsync(token);
            Task<ManifestRefresh<ClientManifest>> clientTask = _parts.Manifests.RefreshClientAsync(token);

            ManifestRefresh<LauncherManifest> launcher = await launcherTask.ConfigureAwait(false);
            ManifestRefresh<ClientManifest> client = await clientTask.ConfigureAwait(false);
            LogRejected("launcher", launcher.Rejected);
            LogRejected("client", client.Rejected);

            // The manifests, ids and check outcomes are replaced together under one lock, so no
            // snapshot mixes old and new.
            lock (_lock)
            {
                _launcher = launcher.Manifest;
                SetClient(client.Manifest);
                _launcherCheck = CheckOf(launcher);
                _clientCheck = CheckOf(client);
                if (client.FetchFailure is null)
                {
                    // Only a successful client fetch renews the age used by PlayBodyAsync.
                    _clientFetchedAt = _parts.Time.GetUtcNow();
                }
            }
        }
        finally
        {
            lock (_lock)
            {
                // Cleared in the finally, so a thrown fetch does not leave the snapshot stuck on
                // refreshing.
                _refreshing = false;
            }
        }
        Publish();

        // Runs after the manifests are stored, because SelfUpdateAsync reads the launcher manifest
        // from the field.
        return await SelfUpdateAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// A fetch failure takes precedence over rejections. For example, a failure with two violations
    /// gives NotReachable, and no failure with one violation gives Rejected.
    /// </summary>
    private static ManifestCheck CheckOf<T>(ManifestRefresh<T> refresh) where T : class =>
        refresh.FetchFailure is not null ? ManifestCheck.NotReachable :
        refresh.Rejected.Count > 0 ? ManifestCheck.Rejected :
        ManifestCheck.Fetched;

    /// <summary>
    /// Unlike the full refresh, this neither stamps the last refresh time nor sets the refreshing
    /// flag.
    /// </summary>
    private async Task RefreshClientOnlyAsync(CancellationToken token)
    {
        ManifestRefresh<ClientManifest> client = await _parts.Manifests.RefreshClientAsync(token).ConfigureAwait(false);
        LogRejected("client", client.Rejected);
        lock (_lock)
        {
            SetClient(client.Manifest);
            _clientCheck = CheckOf(client);
            if (client.FetchFailure is null)
            {
                _clientFetchedAt = _parts.Time.GetUtcNow();
            }
        }
        Publish();
    }

    private async Task<bool> SelfUpdateAsync(CancellationToken token)
    {
        LauncherManifest? launcher;
        lock (_lock)
        {
            launcher = _launcher;
        }

        if (launcher is null)
        {
            return false;
        }
        UpdateDecision decision = _parts.SelfUpdater.Decide(launcher);
        // An Invalid decision is only logged. Whether to update is then decided by UpdateAvailable
        // alone.
        if (decision.Kind == UpdateKind.Invalid)
        {
            _logger.LogWarning("Launcher manifest not usable for self-update: {Reason}", decision.Reason);
        }
        if (!decision.UpdateAvailable)
        {
            return false;
        }

        // A run that was not installed by the self-updater keeps working on its current version.
        if (!_parts.SelfUpdater.IsInstalled)
        {
            _logger.LogInformation("Launcher update to {Version} available, but this run was not installed by Velopack; continuing", decision.Target);
            return false;
        }

        lock (_lock)
        {
            // Setting this makes IsBusy true, so commands are refused while the update downloads
            // or applies.
            _launcherUpdating = true;
        }
        Publish();

        var applying = false;
        try
        {
            SelfUpdateResult download = await _parts.SelfUpdater.DownloadAsync(launcher, progress: null, token).ConfigureAwait(false);
            if (download.Status != SelfUpdateStatus.Downloaded)
            {
                _logger.LogWarning("Launcher update not downloaded: {Status} {Message}", download.Status, download.Message);
                return false;
            }

            SelfUpdateResult apply = await _parts.SelfUpdater.ApplyAndRestartAsync(launcher, token).ConfigureAwait(false);
            // Once the update is applying, the flag is left set and the finally does not reset it,
            // so the snapshot keeps showing the update until the process restarts.
            applying = apply.Status == SelfUpdateStatus.Applying;
            if (!applying)
            {
                _logger.LogWarning("Launcher update not applied: {Status} {Message}", apply.Status, apply.Message);
            }

            return applying;
        }
        finally
        {
            // Any outcome other than applying, including an exception, clears the flag and
            // publishes again.
            if (!applying)
            {
                lock (_lock)
                {
                    _launcherUpdating = false;
                }
                Publish();
            }
        }
    }

    // ----------------------------------------------------------------------- facts

    private async Task GatherFactsAsync(CancellationToken token)
    {
        ClientManifest? client;
        ManifestIdPair? ids;
        LauncherSettings settings;
        string? gameFolder;
        // Settings and manifests are copied under the lock. All checks run on these copies outside
        // it.
        lock (_lock)
        {
            settings = _settings;
            client = _client;
            ids = _ids;
        }

        FolderCheckResult? folder = null;
        ClientCheckStatus? status = null;
        var kitReady = false;
        var running = false;

        gameFolder = settings.GameFolder;
        if (gameFolder is not null)
        {
            // The folder rules run again on each gather, so a folder that became unusable shows up
            // as refused.
            folder = _parts.FolderRules.Check(gameFolder);
            if (folder.Accepted)
            {
                try
                {
                    // A quick check against the current files id. A null id is passed as is when
                    // no manifest is accepted.
                    ClientCheckResult quick = await _parts.Checker.QuickCheckAsync(folder.Folder, ids?.FilesId, token).ConfigureAwait(false);
                    status = quick.Status;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "Quick check of {Folder} failed", folder.Folder);
                    // A failed quick check counts as Changed, so the files are never reported up
                    // to date after an error.
                    status = ClientCheckStatus.Changed;
                }

                // Any process found under the accepted folder counts as the game running.
                running = _parts.Probe.FindProcessesUnder(folder.Folder).Count > 0;
            }
        }

        // The kit is checked only when a manifest with ids is accepted. Otherwise, or when the
        // check fails, the kit counts as not ready.
        if (client is not null && ids is not null)
        {
            try
            {
                KitCheckResult kit = await _parts.Kits.QuickCheckAsync(ids.KitId, Group(client, GroupIds.Kit), token).ConfigureAwait(false);
                kitReady = kit.Status == KitStatus.Ready;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Kit check failed");
            }
        }

        var shouldFollow = false;
        lock (_lock)
        {
            _folder = folder;
            _clientStatus = status;
            _kitReady = kitReady;
            // The following flag is checked and set under the same lock, so two overlapping
            // gathers cannot both start a watcher.
            shouldFollow = running && !_followingGame;
            if (shouldFollow)
            {
                _followingGame = true;
            }

            // Stays true while a watcher is following, even if this probe found no process.
            _gameRunning = running || _followingGame;
        }

        if (shouldFollow)
        {
            // The folder is non-null here, because a running game is detected only for an accepted
            // folder.
            Forget(FollowRunningGameAsync(folder!.Folder));
        }

        Publish();
    }

    private async Task FollowRunningGameAsync(string folder)
    {
        // Copies the configured session options but sets the appearance grace to zero.
        var options = new GameSessionOptions
        {
            PollInterval = _options.SessionOptions.PollInterval,
            AppearanceGrace = TimeSpan.Zero, // already running: its presence is proven
            AppearancePollInterval = _options.SessionOptions.AppearancePollInterval,
            Delay = _options.SessionOptions.Delay,
        };

        GameSession? session;
        try
        {
            // Bound only to the engine lifetime, so disposal ends the attach.
            session = await GameSession.AttachAsync(folder, _parts.Probe, options, _logger, _lifetime.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return; // shutting down
        }

        if (session is null)
        {
            GameEnded(); // the game closed between the fact gather and this attach
            return;
        }

        _logger.LogInformation("Following a game already running from {Folder}", folder);
        // Waiting for the end clears the running state and gathers facts again when the game
        // exits.
        await WaitForEndAsync(session).ConfigureAwait(false);
    }

    private void Follow(GameSession session)
    {
        lock (_lock)
        {
            // Both flags are set before the watcher starts, so the next fact gather does not
            // attach a second watcher.
            _followingGame = true;
            _gameRunning = true;
        }
        Publish();
        Forget(WaitForEndAsync(session));
    }

    private async Task WaitForEndAsync(GameSession session)
    {
        try
        {
            // A session cancelled with the engine ends the watcher without touching any state.
            await session.Ended.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return; // the session was cancelled with the engine
        }

        _logger.LogInformation("The game from {Folder} has ended", session.GameFolder);
        // GameEnded clears both flags first, so the fact gather below computes the running state
        // from the probe alone.
        GameEnded();

        // Only tries the gate. When it is busy, the fact gather is skipped, and the snapshot
        // published by GameEnded already shows the game stopped.
        if (!_disposed && await _gate.WaitAsync(0).ConfigureAwait(false))
        {
            try
            {
                await GatherFactsAsync(_lifetime.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // shutting down
            }
            finally
            {
                // Released here because this method acquired the gate itself.
                _gate.Release();
            }
        }
    }

    private void GameEnded()
    {
        lock (_lock)
        {
            // Both flags clear together, so a later gather may attach to a new game process.
            _followingGame = false;
            _gameRunning = false;
        }
        Publish();
    }

    // ------------------------------------------------------------------ readiness

    private ReadinessFacts Facts(bool operationRunning)
    {
        // Callers must hold the lock, since every field here is guarded. A failed dry run counts
        // only when its record matches the accepted folder and the current files and kit ids.
        var dryRunFailed = _dryRun is { Passed: false } record && _folder is { Accepted: true } folder &&
                           _ids is { } ids && record.Matches(folder.Folder, ids.FilesId, ids.KitId);

        return new ReadinessFacts(
            OperationRunning: operationRunning,
            LauncherUpdateRequired: LauncherUpdateRequired(),
            GameFolderChosen: _settings.GameFolder is not null,
            GameFolderValid: _folder?.Accepted == true,
            ReceiptExists: _clientStatus is not null and not ClientCheckStatus.NoReceipt,
            ManifestAccepted: _client is not null,
            FilesUpToDate: _clientStatus == ClientCheckStatus.UpToDate && !VerifyFoundChanges(),
            KitReady: _kitReady,
            DryRunFailed: dryRunFailed,
            GameRunning: _gameRunning);
    }

    /// <summary>
    /// For example, a record for "C:\Game" matches an accepted "c:\game", because folders compare
    /// case-insensitively, but the files ids must be exactly equal.
    /// </summary>
    private bool VerifyFoundChanges() =>
        _verifyFoundChanges is { } record && _folder is { Accepted: true } folder &&
        string.Equals(record.Folder, folder.Folder, StringComparison.OrdinalIgnoreCase) &&
        record.FilesId == _ids?.FilesId;

    private bool LauncherUpdateRequired()
    {
        // A running version that cannot be parsed never requires an update. Otherwise the minimum
        // comes from LauncherVersionGate and both manifests.
        return LauncherVersion.TryParse(_parts.SelfUpdater.RunningVersion, out LauncherVersion current) &&
               !LauncherVersionGate.MeetsMinimum(current, _launcher, _client);
    }

    private bool IsNoticeOwed()
    {
        // Owed only for an accepted folder that is missing, ignoring case, from the acknowledged
        // list. A missing list counts as empty.
        return _folder is { Accepted: true } folder &&
               !(_settings.FirstStartNoticeShown ?? []).Contains(folder.Folder, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Builds a snapshot from the current facts without changing any of them.</summary>
    private LauncherSnapshot BuildSnapshot()
    {
        // Must run under the lock. The operation flag is taken from the field, unlike the command
        // paths, which evaluate as if no operation were running.
        ReadinessFacts facts = Facts(operationRunning: _operation is not null);
        ReadinessState state = ReadinessEvaluator.Evaluate(facts);

        // Three cases. No chosen folder gives null. A chosen folder without check results gives
        // only the path. A checked folder adds free space, the low-space warning and any refusal.
        GameFolderInfo? folder = _settings.GameFolder is null
            ? null
            : _folder is null
                ? new GameFolderInfo(_settings.GameFolder, null, false, null)
                : new GameFolderInfo(_folder.Folder, _folder.FreeBytes, _folder.LowSpaceWarning, _folder.Refusal);

        return new LauncherSnapshot
        {
            Started = _started,
            State = state,
            GameRunning = _gameRunning,
            PlayBlocked = ReadinessEvaluator.IsPlayBlocked(facts),
            Operation = _operation,
            GameFolder = folder,
            RealmName = ChooseRealm(_client, _settings)?.Name,
            LastFailure = _failure,
            LauncherUpdating = _launcherUpdating,

            Refreshing = _refreshing,
            LauncherCheck = _launcherCheck,
            ClientCheck = _clientCheck,
            Release = _client is not null ? ReleaseStatus.Accepted :
                      _parts.HasTrustedKeys ? ReleaseStatus.NoneAccepted : ReleaseStatus.NoTrustedKey,
            FirstStartNoticeOwed = IsNoticeOwed(),
            DownloadsPaused = _settings.DownloadsPaused,
            SpeedLimitBytesPerSecond = _settings.DownloadSpeedLimitBytesPerSecond,
            GameClosedQuickly = _gameClosedQuickly,
            PatcherLogPath = _patcherLog ?? _dryRun?.LogPath,
            LauncherVersion = _parts.SelfUpdater.RunningVersion,
            LogsDirectory = _parts.Paths.LogsDirectory,
            LauncherLogPath = LauncherLogPath(),
        };
    }

    /// <summary>
    /// The snapshot is built and stored under the lock, and the event is raised outside it, so
    /// handlers do not run while the lock is held.
    /// </summary>
    private void Publish()
    {
        LauncherSnapshot snapshot;
        lock (_lock)
        {
            snapshot = BuildSnapshot();
            _snapshot = snapshot;
        }

        try
        {
            // A throwing listener is logged and does not abort the command that published.
            SnapshotChanged?.Invoke(this, snapshot);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "A snapshot listener failed");
        }
    }

    /// <summary>
    /// Callers hold the lock. The manifest and its ids are always replaced together.
    /// </summary>
    private void SetClient(ClientManifest? client)
    {
        _client = client;
        _ids = client is null ? null : new ManifestIdPair(ManifestIds.FilesId(client), ManifestIds.KitId(client));
    }

    private (ClientManifest? Client, ManifestIdPair? Ids) Current()
    {
        lock (_lock)
        {
            return (_client, _ids);
        }
    }

    /// <summary>
    /// Evaluates as if no operation were running, because the operation bodies call this while
    /// their own operation is set.
    /// </summary>
    private (ReadinessState State, string? Folder, bool Running) ReadState()
    {
        lock (_lock)
        {
            ReadinessState state = ReadinessEvaluator.Evaluate(Facts(operationRunning: false));
            return (state, _folder is { Accepted: true } folder ? folder.Folder : null, _gameRunning);
        }
    }

    private bool IsBusy()
    {
        lock (_lock)
        {
            // Disposal, a running operation or a launcher update each make every command a no-op.
            return _disposed || _operation is not null || _launcherUpdating;
        }
    }

    private void SetStep(OperationStep step)
    {
        // A new step starts with zero bytes and no estimate, so the previous step's numbers do not
        // carry over.
        UpdateOperation(o => o with { Step = step, BytesDone = 0, BytesTotal = 0, BytesPerSecond = 0, Remaining = null });
    }

    private void OnInstallProgress(InstallProgress progress)
    {
        // Unknown phases are shown as Checking.
        OperationStep step = progress.Phase switch
        {
            InstallPhase.Downloading => OperationStep.Downloading,
            InstallPhase.Applying => OperationStep.Applying,
            InstallPhase.Finishing => OperationStep.Finishing,
            _ => OperationStep.Checking,
        };

        if (progress.Download is { } download)
        {
            // When download details are present, they supply the byte counts, the rate and the
            // remaining time.
            OnDownloadProgress(step, download);
            return;
        }

        // Without download details, only the byte counts are shown, with a rate of zero and no
        // estimate.
        UpdateOperation(o => o with
        {
            Step = step,
            BytesDone = progress.BytesDone,
            BytesTotal = progress.BytesTotal,
            BytesPerSecond = 0,
            Remaining = null,
        });
    }

    private void OnDownloadProgress(OperationStep step, DownloadProgress progress)
    {
        UpdateOperation(o => o with
        {
            Step = step,
            BytesDone = progress.BytesDone,
            BytesTotal = progress.BytesTotal,
            BytesPerSecond = progress.BytesPerSecond,
            Remaining = progress.Remaining,
        });
    }

    /// <summary>
    /// The unchanged record still passes through UpdateOperation, which reapplies the downloader's
    /// paused state.
    /// </summary>
    private void RefreshOperationPause() => UpdateOperation(o => o);

    private void UpdateOperation(Func<OperationProgress, OperationProgress> change)
    {
        lock (_lock)
        {
            // Progress that arrives after the operation ended is dropped without publishing.
            if (_operation is null)
            {
                return;
            }
            // Paused always comes from the downloader, whatever the change returned.
            _operation = change(_operation) with { Paused = _parts.Downloader.IsPaused };
        }
        Publish();
    }

    // ------------------------------------------------------------------- settings

    private async Task UpdateSettingsAsync(Func<LauncherSettings, LauncherSettings> change, CancellationToken token)
    {
        // A token cancelled before entry leaves the settings untouched.
        await _settingsGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            LauncherSettings next;
            lock (_lock)
            {
                // The change runs under the lock, so readers see either the old record or the new
                // one.
                next = change(_settings);
                _settings = next;
            }

            try
            {
                // Saving happens outside the lock but inside the settings gate, so saves reach the
                // store in the order of the changes.
                await _parts.SettingsStore.SaveAsync(next, token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The in-memory value still applies for this session; the next save tries again.
                _logger.LogError(ex, "Could not save the settings");
            }
        }
        finally
        {
            _settingsGate.Release();
        }

        // Publishes after the settings gate is released.
        Publish();
    }

    // ----------------------------------------------------------------- Play building

    private PlayRequest BuildPlayRequest(ClientManifest client, ManifestIdPair ids, string folder)
    {
        Realm? realm;
        lock (_lock)
        {
            // The realm is chosen from the settings as they are when the request is built.
            realm = ChooseRealm(client, _settings);
        }

        return new PlayRequest(
            folder,
            ids.KitId,
            Group(client, GroupIds.Kit),
            Group(client, GroupIds.Config),
            client.Launch,
            realm);
    }

    /// <summary>Chooses the selected realm when it still exists, otherwise the default (first) realm.</summary>
    private static Realm? ChooseRealm(ClientManifest? client, LauncherSettings settings)
    {
        if (client is null)
        {
            return null;
        }

        // For example, a stored realm id that no longer exists falls back to the first realm, and
        // a manifest without realms gives null.
        return client.Realms.FirstOrDefault(r => r.Id == settings.RealmId) ?? client.Realms.FirstOrDefault();
    }

    /// <summary>
    /// A missing group becomes a LauncherException of kind Unknown, which ToFailure turns into an
    /// operation failure.
    /// </summary>
    private static FileGroup Group(ClientManifest client, string id) =>
        client.Group(id) ?? throw new LauncherException(FailureKind.Unknown, "The client manifest has no '" + id + "' group.");

    // -------------------------------------------------------------------- errors

    private EngineFailure ToFailure(FailureContext context, Exception ex)
    {
        var logPath = LauncherLogPath();
        // The order of the cases matters. A missing release overrides the caller's context with
        // Release, and a disk-full IOException is matched before the general IOException case.
        return ex switch
        {
            ReleaseMissingException m => new EngineFailure(FailureContext.Release, FailureKind.Unknown, m.Message, null, logPath),
            LauncherException le => new EngineFailure(context, le.Kind, le.Message, le.Path, logPath),
            KitFileVanishedException kv => new EngineFailure(context, FailureKind.Files, kv.Message, kv.Path, logPath, PlayFailureKind.KitRemoved),
            UnsafePathException up => new EngineFailure(context, FailureKind.Files, up.Message, up.ManifestPath, logPath),
            IOException io when FileOps.IsDiskFull(io) => new EngineFailure(context, FailureKind.Space, io.Message, null, logPath),
            IOException or UnauthorizedAccessException => new EngineFailure(context, FailureKind.Files, ex.Message, null, logPath),
            _ => new EngineFailure(context, FailureKind.Unknown, ex.Message, null, logPath),
        };
    }

    private EngineFailure? PlayFailure(PlayResult result)
    {
        var logPath = LauncherLogPath();
        // For unlisted kinds, the message includes the exit code, or "none" when there is none,
        // and the patcher log is preferred over the launcher log.
        return result.Failure switch
        {
            null or PlayFailureKind.GameRunning or PlayFailureKind.Busy or PlayFailureKind.KitNotInstalled or PlayFailureKind.KitChanged
                => null,
            PlayFailureKind.KitRemoved
                => new EngineFailure(FailureContext.Play, FailureKind.Files,
                    "A kit file disappeared right after it was checked; security software has probably removed it.",
                    result.Path, logPath, PlayFailureKind.KitRemoved),
            PlayFailureKind.Preparation
                => new EngineFailure(FailureContext.Play, result.Preparation ?? FailureKind.Unknown,
                    "The game config could not be prepared.", result.Path, logPath, PlayFailureKind.Preparation),
            PlayFailureKind.InvalidManifest
                => new EngineFailure(FailureContext.Play, FailureKind.Unknown,
                    "The release's launch settings do not fit together.", null, logPath, PlayFailureKind.InvalidManifest),
            _ =>
                new EngineFailure(FailureContext.Play, FailureKind.Files,
                    $"The game could not start ({result.Failure}, exit code {result.ExitCode?.ToString(CultureInfo.InvariantCulture) ?? "none"}).",
                    result.Path, result.LogPath ?? logPath, result.Failure),
        };
    }

    /// <summary>
    /// Points at today's file by the UTC date, whether or not that file exists yet.
    /// </summary>
    private string LauncherLogPath() =>
        Path.Combine(_parts.Paths.LogsDirectory, RollingFileLoggerProvider.FileNameFor(DateOnly.FromDateTime(_parts.Time.GetUtcNow().UtcDateTime)));

    // ---------------------------------------------------------------- plumbing

    private void StartTimer()
    {
        lock (_lock)
        {
            // Idempotent. No timer is created after disposal or a second time.
            if (_disposed || _timer is not null)
            {
                return;
            }

            // The first tick comes one interval after startup and then repeats at each interval.
            // Each tick only tries the gate.
            _timer = _parts.Time.CreateTimer(_ =>
            {
                Forget(BackgroundRefreshAsync());
            }, null, _options.RefreshInterval, _options.RefreshInterval);
        }
    }

    private async Task<bool> TryEnterGateAsync(CancellationToken linkedToken, CancellationToken callerToken)
    {
        try
        {
            // Waits with the linked token, so both the caller and disposal can end the wait.
            await _gate.WaitAsync(linkedToken).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException) when (!callerToken.IsCancellationRequested)
        {
            // The exception propagates when the caller's own token was cancelled.
            return false; // the caller's timeout won
        }
    }

    /// <summary>
    /// The caller's token linked to the engine's lifetime token.
    /// </summary>
    private CancellationTokenSource Link(CancellationToken token) =>
        CancellationTokenSource.CreateLinkedTokenSource(token, _lifetime.Token);

    private void LogState(string when)
    {
        // Logs the last published snapshot, which may lag behind a change that has not been
        // published yet.
        LauncherSnapshot snapshot = Snapshot;
        _logger.LogInformation("State {When}: {State}; release {Release}; folder {Folder}; connection {Connection}; game running {Running}",
            when, snapshot.State, snapshot.Release, snapshot.GameFolder?.Path, snapshot.Connection, snapshot.GameRunning);
    }

    private void LogRejected(string kind, IReadOnlyList<ManifestViolation> rejected)
    {
        // Logs only when the fetched manifest had violations, and joins them into one line.
        if (rejected.Count > 0)
        {
            _logger.LogWarning("The fetched {Kind} manifest was not accepted: {Violations}",
                kind, string.Join("; ", rejected));
        }
    }

    /// <summary>Fire‑and‑forget with observation, so no fault is ever unobserved.</summary>
    private void Forget(Task task)
    {
        // The continuation runs only for faulted tasks and logs their aggregate exception. The
        // static lambda gets the logger through the state argument.
        task.ContinueWith(static (t, state) =>
        {
            ((ILogger)state!).LogError(t.Exception, "A background task failed");
        }, _logger, CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    /// <summary>Boxes an <c>Action&lt;T&gt;</c> as an <c>IProgress&lt;T&gt;</c> without async context capture.</summary>
    private sealed class Relay<T>(Action<T> report) : IProgress<T>
    {
        /// <summary>
        /// Reports synchronously on whatever thread calls Report.
        /// </summary>
        public void Report(T value) => report(value);
    }

    /// <summary>
    /// ToFailure maps this exception to the Release context, so RetryAsync answers it with a
    /// refresh.
    /// </summary>
    private sealed class ReleaseMissingException(string message) : Exception(message);

    /// <summary>The files and kit ids derived from one accepted manifest.</summary>
    private sealed record ManifestIdPair(string FilesId, string KitId);
}
