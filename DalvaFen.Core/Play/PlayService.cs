/*
 * Starts a game from a validated request by checking the kit, optionally writing the game config,
 * building the patcher command line, running the patcher and then attaching a GameSession to any
 * game process found under the game folder. PlayAsync and DryRunAsync share the same steps:
 * Validate, then PrepareAsync, then RunToolAsync, each turning expected exceptions into a
 * PlayFailureKind instead of throwing. A single-slot semaphore lets only one play or dry run
 * proceed, and a second concurrent call gets Busy at once rather than waiting. Sessions are
 * attached with the service's lifetime token, not the caller's, so they keep running after the
 * call returns until Dispose cancels them.
 */
using System.ComponentModel;
using DalvaFen.Core.Downloads;
using DalvaFen.Core.Manifests;
using Microsoft.Extensions.Logging;

namespace DalvaFen.Core.Play;

/// <summary>
/// Launches a game: installs the config, starts the patcher through a seam, and attaches a monitor
/// to the game process. One play or dry run at a time.
/// </summary>
public sealed class PlayService : IPlayService, IDisposable
{
    private readonly IKitStore _kits;
    private readonly IConfigTemplateStore _templates;
    private readonly IGameConfigWriter _configWriter;
    private readonly IPatcherRunner _runner;
    private readonly IGameProcessProbe _probe;
    private readonly IObjectDownloader _downloader;
    private readonly GameSessionOptions _sessionOptions;
    private readonly ILogger<PlayService> _logger;
    /// <summary>
    /// Entered only with a zero timeout, so a concurrent caller never queues behind a play that may
    /// take as long as the patcher runs.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Passed only to GameSession.AttachAsync, so cancelling a call's own token does not stop a
    /// session that call started, while Dispose does.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();

    public PlayService(
        IKitStore kits,
        IConfigTemplateStore templates,
        IGameConfigWriter configWriter,
        IPatcherRunner runner,
        IGameProcessProbe probe,
        IObjectDownloader downloader,
        GameSessionOptions sessionOptions,
        ILogger<PlayService> logger)
    {
        // No dependency is checked for null here; a null one fails only when the call that uses it
        // runs.
        _kits = kits;
        _templates = templates;
        _configWriter = configWriter;
        _runner = runner;
        _probe = probe;
        _downloader = downloader;
        _sessionOptions = sessionOptions;
        _logger = logger;
    }

    /// <summary>
    /// Returns a result for every expected failure; exceptions not mapped in PrepareAsync or
    /// RunToolAsync, such as cancellation, propagate after the gate is released.
    /// </summary>
    public async Task<PlayResult> PlayAsync(PlayRequest request, CancellationToken cancellationToken)
    {
        if (!await _gate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
            return PlayResult.Fail(PlayFailureKind.Busy);
        // The try opens only after the gate is taken, so the finally never releases a slot this
        // call does not hold.
        try
        {
            // Validate returns null when the request passes, so the pattern only matches a failure
            // kind.
            if (Validate(request) is { } early)
                return PlayResult.Fail(early);

            // Never write the config underneath a running game.
            if (_probe.FindProcessesUnder(request.GameFolder).Count > 0)
                return PlayResult.Fail(PlayFailureKind.GameRunning);

            // Unlike a dry run, a play always writes the config, which is safe because the
            // running-game check just above has passed.
            var prepared = await PrepareAsync(request, writeConfig: true, dryRun: false, cancellationToken)
                .ConfigureAwait(false);
            if (prepared.Failure is { } failure)
                return new PlayResult(PlayOutcome.Failed, failure.Kind, Preparation: failure.Preparation, Path: failure.Path);

            // Exactly one of the pair is non-null: the run result, or why the patcher could not be
            // started.
            var (run, toolFailure) = await RunToolAsync(prepared.Invocation!, cancellationToken).ConfigureAwait(false);
            if (run is null)
                return PlayResult.Fail(toolFailure!.Kind, toolFailure.Path);

            // One session either way; only a clean exit gets the appearance grace.
            var session = await GameSession.AttachAsync(
                request.GameFolder,
                _probe,
                run.Succeeded ? _sessionOptions : NoGrace(),
                _logger,
                _lifetime.Token).ConfigureAwait(false);

            // A success reports exit code 0, and StartedButNoGame when the patcher exited cleanly
            // but no game was found within the appearance grace.
            if (run.Succeeded)
                return session is null
                    ? new PlayResult(PlayOutcome.StartedButNoGame, ExitCode: 0, LogPath: run.LogPath)
                    : new PlayResult(PlayOutcome.Started, ExitCode: 0, LogPath: run.LogPath, Session: session);

            // A timeout is reported apart from a non-zero exit so the caller can tell a hung
            // patcher from one that failed.
            var kind = run.TimedOut
                ? PlayFailureKind.PatcherTimedOut
                : PlayFailureKind.PatcherFailed;
            // A game appeared even though the patcher failed. The outcome is Started, but the
            // failure kind is kept.
            if (session is not null)
            {
                // A game runs anyway: supervise it, but report that the patcher failed.
                _logger.LogWarning("Patcher reported {Kind} but a game runs from {Folder}",
                    kind, request.GameFolder);
                return new PlayResult(
                    PlayOutcome.Started,
                    kind,
                    run.ExitCode,
                    run.LogPath,
                    session);
            }

            // Neither a clean patcher exit nor a game: the only plain failure that still carries
            // the exit code and log path.
            return new PlayResult(
                PlayOutcome.Failed,
                kind,
                run.ExitCode,
                run.LogPath,
                Session: null);
        }
        finally
        {
            // Released in finally so an exception anywhere after the gate was taken still frees
            // the slot for the next call.
            _gate.Release();
        }
    }

    /// <summary>
    /// Same preparation and patcher run as a play, but with the dry-run flag on the command line,
    /// no refusal when a game is already running, and no session attached afterwards.
    /// </summary>
    public async Task<DryRunResult> DryRunAsync(PlayRequest request, CancellationToken cancellationToken)
    {
        if (!await _gate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
            return new DryRunResult(false, PlayFailureKind.Busy);
        try
        {
            if (Validate(request) is { } early)
                return new DryRunResult(false, early);
            // Unlike PlayAsync, a running game does not fail the dry run; it only suppresses
            // writing the config.
            var running = _probe.FindProcessesUnder(request.GameFolder).Count > 0;

            // The config is only installed when no game runs from the folder.
            var prepared = await PrepareAsync(request, writeConfig: !running, dryRun: true, cancellationToken)
                .ConfigureAwait(false);
            if (prepared.Failure is { } failure)
                return new DryRunResult(false, failure.Kind, Preparation: failure.Preparation, Path: failure.Path);

            var (run, toolFailure) = await RunToolAsync(prepared.Invocation!, cancellationToken).ConfigureAwait(false);
            if (run is null)
                return new DryRunResult(false, toolFailure!.Kind, Path: toolFailure.Path);
            // Success needs only a clean patcher exit, since no game process is looked for.
            if (run.Succeeded)
                return new DryRunResult(true, null, ExitCode: 0, LogPath: run.LogPath);

            var kind = run.TimedOut ? PlayFailureKind.PatcherTimedOut : PlayFailureKind.PatcherFailed;
            _logger.LogWarning("Dry run failed: {Kind}, exit code {ExitCode}, log {Log}",
                kind, run.ExitCode, run.LogPath);
            return new DryRunResult(false, kind, ExitCode: run.ExitCode, LogPath: run.LogPath);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Checks the kit, writes the config when asked, and builds the patcher invocation; IO, access
    /// and argument errors become failure kinds, and any other exception propagates to the caller.
    /// </summary>
    private async Task<Prepared> PrepareAsync(
        PlayRequest request,
        bool writeConfig,
        bool dryRun,
        CancellationToken cancellationToken)
    {
        KitCheckResult check;
        try
        {
            // An ArgumentException means the manifest's kit description itself is unusable,
            // whereas IO or access errors point at the files on disk.
            check = await _kits.QuickCheckAsync(request.KitId, request.Kit, cancellationToken).ConfigureAwait(false);
        }
        catch (ArgumentException ex)
        {
            _logger.LogWarning(ex, "The manifest's kit is not usable");
            return Prepared.Fail(PlayFailureKind.InvalidManifest);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Could not check the kit");
            return Prepared.Fail(PlayFailureKind.Preparation, FailureKind.Files);
        }

        // Any status other than these three falls through and preparation continues.
        switch (check.Status)
        {
            case KitStatus.NotInstalled:
                return Prepared.Fail(PlayFailureKind.KitNotInstalled, path: check.Path);
            case KitStatus.Changed:
                return Prepared.Fail(PlayFailureKind.KitChanged, path: check.Path);
            case KitStatus.Vanished:
                return Prepared.Fail(PlayFailureKind.KitRemoved, path: check.Path);
        }

        if (writeConfig)
        {
            try
            {
                // The template store receives the downloader, so fetching the template may go
                // through it.
                var template = await _templates.GetTemplateAsync(request.Config, _downloader, cancellationToken)
                    .ConfigureAwait(false);
                _configWriter.EnsurePortal(request.GameFolder, request.Launch.ConfigName, template, request.Realm.Portal);
            }
            catch (LauncherException ex)
            {
                _logger.LogWarning(ex, "Could not prepare the game config");
                return Prepared.Fail(PlayFailureKind.Preparation, ex.Kind, ex.Path);
            }
            catch (ArgumentException ex)
            {
                _logger.LogWarning(ex, "The manifest's launch data is not usable");
                return Prepared.Fail(PlayFailureKind.InvalidManifest);
            }
        }

        // Statuses that pass the switch are expected to carry a kit directory; the null-forgiving
        // operator relies on that.
        var kitDirectory = check.KitDirectory!;
        IReadOnlyList<string> arguments;
        try
        {
            // Build throws ArgumentException for launch or realm data it cannot turn into
            // arguments, which is reported like any other unusable manifest.
            arguments = PatcherCommandLine.Build(request.GameFolder, kitDirectory, request.Launch, request.Realm, dryRun);
        }
        catch (ArgumentException ex)
        {
            _logger.LogWarning(ex, "The manifest's launch data is not usable");
            return Prepared.Fail(PlayFailureKind.InvalidManifest);
        }
        // The executable is the patcher file inside the checked kit directory, so a kit that later
        // disappears surfaces in RunToolAsync as FileNotFoundException.
        return new Prepared(new PatcherInvocation(Path.Combine(kitDirectory, ManifestAcceptor.PatcherFile), arguments, kitDirectory), null);
    }

    /// <summary>
    /// The catch order matters: FileNotFoundException is an IOException and the 225/226 filter is
    /// narrower than the general Win32Exception one, so moving the general clause first would
    /// report those cases as PatcherNotStarted.
    /// </summary>
    private async Task<(PatcherRunResult? Result, PreparedFailure? Failure)> RunToolAsync(
        PatcherInvocation invocation,
        CancellationToken cancellationToken)
    {
        try
        {
            var result = await _runner.RunAsync(invocation, cancellationToken).ConfigureAwait(false);
            return (result, null);
        }
        catch (FileNotFoundException ex)
        {
            // The kit is pinned; something took the tool out after the check. Say that, not "cannot start".
            _logger.LogWarning(ex, "The patcher vanished after the kit check");
            return (null, new PreparedFailure(PlayFailureKind.KitRemoved, Path: invocation.Executable));
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode is 225 or 226)
        {
            _logger.LogWarning(ex, "Windows refused to start the patcher as infected");
            return (null, new PreparedFailure(PlayFailureKind.KitRemoved, Path: invocation.Executable));
        }
        catch (Exception ex) when (ex is Win32Exception or IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "The patcher could not be started");
            return (null, new PreparedFailure(PlayFailureKind.PatcherNotStarted, Path: invocation.Executable));
        }
    }

    /// <summary>
    /// File paths in the kit are compared case-insensitively, so a kit entry differing from the
    /// required path only in letter case still counts as present.
    /// </summary>
    private static PlayFailureKind? Validate(PlayRequest request)
    {
        // Rejects a kit without the patcher or the realm's certificate, a config that is not one file,
        // a missing config name, or a timeout that is not positive.
        bool InKit(string path) => request.Kit.Files.Any(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase));
        if (!InKit(ManifestAcceptor.PatcherFile) || !InKit(request.Realm.ServerCert)
            || request.Config.Files.Count != 1
            || string.IsNullOrWhiteSpace(request.Launch.ConfigName) || request.Launch.TimeoutSeconds <= 0)
        {
            return PlayFailureKind.InvalidManifest;
        }
        return null;
    }

    /// <summary>
    /// Copies every session setting but sets AppearanceGrace to zero, so after a failed patcher run
    /// the session waits no grace period for a game to appear.
    /// </summary>
    private GameSessionOptions NoGrace() => new()
    {
        PollInterval = _sessionOptions.PollInterval,
        AppearanceGrace = TimeSpan.Zero,
        AppearancePollInterval = _sessionOptions.AppearancePollInterval,
        Delay = _sessionOptions.Delay,
    };

    /// <summary>What preparation produced: the invocation to run, or why it could not try to.</summary>
    private sealed record Prepared(PatcherInvocation Invocation, PreparedFailure? Failure)
    {
        /// <summary>
        /// Invocation is set to null with the null-forgiving operator, so callers must test Failure
        /// first, as PlayAsync and DryRunAsync do before using Invocation.
        /// </summary>
        public static Prepared Fail(PlayFailureKind kind, FailureKind? preparation = null, string? path = null)
            => new(null!, new PreparedFailure(kind, preparation, path));
    }

    /// <summary>A preparation failure: the manifest-level reason, the download reason under it, a path.</summary>
    private sealed record PreparedFailure(PlayFailureKind Kind, FailureKind? Preparation = null, string? Path = null);

    /// <summary>Stops the attempt a dispose found in flight rather than letting it outlive the service.</summary>
    public void Dispose()
    {
        // Cancelling first stops attached sessions and any in-flight call even when the disposal
        // below has to be skipped.
        _lifetime.Cancel();
        // A play or dry run still in flight reads the lifetime token and releases the gate later,
        // so both are disposed only when no call holds the gate.
        if (_gate.Wait(0))
        {
            _lifetime.Dispose();
            _gate.Dispose();
        }
    }
}
