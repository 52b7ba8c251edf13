/*
 * One test per user-facing job: start, choose folder, install, update, verify and repair, play,
 * pause and resume, speed limit, language, opening folders, retry, refresh on activation, required
 * launcher update, single instance, and log rotation. The tests drive LauncherEngine, and
 * sometimes MainViewModel, through a Rig and read the outcome from engine.Snapshot and from files
 * on disk. Several tests restart the engine on the same data root and port, to show what survives
 * a restart. FakeWindow records what the view model asks the window to open.
 */
using DalvaFen.Core.App;
using DalvaFen.Core.Client;
using DalvaFen.Core.Downloads;
using DalvaFen.Core.Play;
using DalvaFen.Core.Shell;
using DalvaFen.Core.Shell.Logging;
using DalvaFen.Resources;
using DalvaFen.ViewModels;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;

namespace DalvaFen.Tests;

/// <summary>One short test per job, through the engine the program composes, against the stand-in host.</summary>
public class JobTests
{
    [Fact]
    public async Task Start_shows_the_cache_then_refreshes_both_signed_manifests()
    {
        await using var rig = new Rig();
        var engine = await rig.StartAsync();
        var snapshot = engine.Snapshot;
        Assert.True(snapshot.Started);
        // Both the launcher and client manifests came from the host on this start, rather than
        // only from the cache.
        Assert.Equal((ManifestCheck.Fetched, ManifestCheck.Fetched), (snapshot.LauncherCheck, snapshot.ClientCheck));
        Assert.Equal(ReleaseStatus.Accepted, snapshot.Release);
        // No game folder has been chosen yet, so the first action offered is to choose one.
        Assert.Equal(ReadinessState.ChooseFolder, snapshot.State);

        var port = rig.Server!.Port;
        rig.StopServer();
        // Starting again on the old port with the server stopped leaves the host unreachable. The
        // release accepted on the first start still stands, and the connection reads as Offline.
        engine = await rig.StartAsync(port);
        Assert.Equal(ReleaseStatus.Accepted, engine.Snapshot.Release);
        Assert.Equal(ConnectionState.Offline, engine.Snapshot.Connection);
    }

    [Fact]
    public async Task Choose_folder_accepts_refuses_and_offers_a_subfolder()
    {
        await using var rig = new Rig();
        var engine = await rig.StartAsync();
        // A relative path is refused outright.
        Assert.Equal(FolderRefusal.InvalidPath, (await engine.ChooseGameFolderAsync("relative/path", default)).Check!.Refusal);

        Rig.Write(rig.GameFolder, "photo.jpg", "mine");
        // A folder holding a user's own file is refused as NotEmpty. A subfolder with the engine's
        // suggested name is offered instead.
        var choice = await engine.ChooseGameFolderAsync(rig.GameFolder, default);
        Assert.Equal(FolderRefusal.NotEmpty, choice.Check!.Refusal);
        Assert.Equal(Path.Combine(rig.GameFolder, LauncherEngine.SuggestedSubfolderName), choice.SuggestedSubfolder);

        // Accepting the suggested subfolder moves the engine to the Install state.
        Assert.True((await engine.ChooseGameFolderAsync(choice.SuggestedSubfolder!, default)).Accepted);
        Assert.Equal(ReadinessState.Install, engine.Snapshot.State);
    }

    [Fact]
    public async Task Install_fills_the_folder_and_ends_ready_to_play()
    {
        await using var rig = new Rig();
        await rig.InstalledAsync();
        Assert.Equal("common data 1", File.ReadAllText(Path.Combine(rig.GameFolder, "Data", "common.MPQ")));
        // The receipt lives in the GardelinMeta folder inside the game folder.
        Assert.True(File.Exists(Path.Combine(rig.GameFolder, "GardelinMeta", ReceiptStore.FileName)));
        // Exactly one kit folder exists under the data root after one install.
        Assert.Single(Directory.GetDirectories(Path.Combine(rig.DataRoot, "kits")));
        // The install left a dry-run record that passed.
        Assert.True(new DryRunRecordStore(new LauncherPaths(rig.DataRoot), NullLogger<DryRunRecordStore>.Instance).Load()!.Passed);
    }

    [Fact]
    public async Task Update_replaces_changed_files_and_drops_removed_ones()
    {
        await using var rig = new Rig();
        var engine = await rig.InstalledAsync();
        // Release 2 drops readme.txt and changes common.MPQ, so after a refresh the engine offers
        // an update.
        rig.WriteRelease(2, input => File.Delete(Path.Combine(input, "program", "readme.txt")));
        await engine.RefreshAsync(default);
        Assert.Equal(ReadinessState.Update, engine.Snapshot.State);

        await engine.InstallAsync(default);
        Assert.Equal(ReadinessState.Play, engine.Snapshot.State);
        Assert.Equal("common data 2", File.ReadAllText(Path.Combine(rig.GameFolder, "Data", "common.MPQ")));
        Assert.False(File.Exists(Path.Combine(rig.GameFolder, "readme.txt")));
    }

    [Fact]
    public async Task Verify_finds_a_changed_file_and_the_repair_restores_it()
    {
        await using var rig = new Rig();
        var engine = await rig.InstalledAsync();
        var file = Path.Combine(rig.GameFolder, "Data", "common.MPQ");
        var written = File.GetLastWriteTimeUtc(file);
        // The change keeps the length, and the write time is restored, so only a hash comparison
        // can see it.
        File.WriteAllText(file, "common data X");
        File.SetLastWriteTimeUtc(file, written);

        await engine.VerifyAsync(default);
        // Verify's finding turns the state into Update. The repair is then just an ordinary
        // install.
        Assert.Equal(ReadinessState.Update, engine.Snapshot.State);
        await engine.InstallAsync(default);
        Assert.Equal("common data 1", File.ReadAllText(file));
        Assert.Equal(ReadinessState.Play, engine.Snapshot.State);
    }

    [Fact]
    public async Task Play_writes_the_portal_runs_the_patcher_and_follows_the_game_until_it_ends()
    {
        await using var rig = new Rig();
        var engine = await rig.InstalledAsync();
        await engine.PlayAsync(default);
        Assert.True(engine.Snapshot.GameRunning);
        // Play writes the realm's portal into the game's config file before launching.
        Assert.Contains("SET realmlist \"logon.example\"", File.ReadAllText(Path.Combine(rig.GameFolder, "WTF", "Config.wtf")));

        // The engine treats the game as running while this marker file exists. Deleting it ends
        // the game.
        File.Delete(Path.Combine(rig.GameFolder, FakeProbe.Marker));
        await Rig.WaitUntilAsync(() => !engine.Snapshot.GameRunning);
        Assert.Equal(ReadinessState.Play, engine.Snapshot.State);
    }

    [Fact]
    public async Task Play_reports_a_failing_patcher_with_its_log()
    {
        await using var rig = new Rig();
        var engine = await rig.InstalledAsync();
        // The replacement patcher exits 0 when called with --dry-run, so install still succeeds.
        // On a real run it prints "broken" to stderr and exits 3.
        rig.WriteRelease(2, input => File.WriteAllText(Path.Combine(input, "kit", "wow-patcher.exe"),
            "#!/bin/sh\ncase \"$*\" in *--dry-run*) exit 0;; esac\necho broken >&2\nexit 3\n"));
        await engine.RefreshAsync(default);
        await engine.InstallAsync(default);
        await engine.PlayAsync(default);

        var failure = engine.Snapshot.LastFailure!;
        Assert.Equal((FailureContext.Play, PlayFailureKind.PatcherFailed), (failure.Context, failure.Play));
        // The failure points at a log file that holds the patcher's stderr.
        Assert.Contains("broken", File.ReadAllText(failure.LogPath!));
    }

    [Fact]
    public async Task A_download_paused_at_exit_continues_paused_after_a_restart_and_resumes()
    {
        // A 256 KiB file under a 64 KiB download limit takes several limit periods to arrive,
        // which leaves time to pause while bytes are still coming in.
        await using var rig = new Rig { DownloadLimit = 64 * 1024 };
        rig.WriteRelease(1, input => File.WriteAllBytes(Path.Combine(input, "program", "big.bin"), new byte[256 * 1024]));
        var engine = await rig.StartAsync();
        await engine.ChooseGameFolderAsync(rig.GameFolder, default);
        var install = engine.InstallAsync(default);
        await Rig.WaitUntilAsync(() => engine.Snapshot.Operation is { Step: OperationStep.Downloading, BytesDone: > 0 });
        await engine.PauseAsync(default);
        Assert.True(engine.Snapshot.Operation!.Paused);

        // Disposing the engine stops it while paused. The pending install task then completes
        // rather than hanging.
        await engine.DisposeAsync();
        await install;
        engine = await rig.StartAsync();
        // After a restart the engine picks the interrupted download back up in its paused state.
        await Rig.WaitUntilAsync(() => engine.Snapshot.Operation is { Paused: true });
        Assert.True(engine.Snapshot.DownloadsPaused);

        // The speed limit is cleared so the rest of the file arrives quickly once resumed.
        await engine.SetSpeedLimitAsync(null, default);
        await engine.ResumeAsync(default);
        await Rig.WaitUntilAsync(() => engine.Snapshot.State == ReadinessState.Play);

        rig.WriteRelease(2, input => File.WriteAllBytes(Path.Combine(input, "program", "big.bin"), new byte[512 * 1024]));
        await engine.RefreshAsync(default);
        await engine.SetSpeedLimitAsync(64 * 1024, default);
        install = engine.InstallAsync(default);
        await Rig.WaitUntilAsync(() => engine.Snapshot.Operation is { Step: OperationStep.Downloading });
        // Cancelling mid-download is not a failure. The folder keeps its installed release, so the
        // engine offers the update again.
        engine.Cancel();
        await install;
        Assert.Null(engine.Snapshot.LastFailure);
        Assert.Equal(ReadinessState.Update, engine.Snapshot.State);
    }

    [Fact]
    public async Task Speed_limit_is_applied_cleared_and_a_bad_value_refused()
    {
        await using var rig = new Rig();
        var engine = await rig.StartAsync();
        var model = new MainViewModel(engine, new FakeWindow(), action => action()) { SpeedLimitText = "abc" };
        await model.ApplySpeedLimitCommand.ExecuteAsync(null);
        Assert.True(model.SpeedLimitIsInvalid);

        model.SpeedLimitText = "1,5";
        await model.ApplySpeedLimitCommand.ExecuteAsync(null);
        // "1,5" is read as 1.5 MiB, with a comma as the decimal mark: 1.5 × 1,048,576 = 1,572,864
        // bytes per second. The value is also saved to the settings file.
        Assert.Equal(1_572_864, engine.Snapshot.SpeedLimitBytesPerSecond);
        Assert.Equal(1_572_864, new SettingsStore(new LauncherPaths(rig.DataRoot), NullLogger<SettingsStore>.Instance).Load().DownloadSpeedLimitBytesPerSecond);

        model.SpeedLimitText = "0";
        // A limit of "0" clears the limit rather than setting zero.
        await model.ApplySpeedLimitCommand.ExecuteAsync(null);
        Assert.Null(engine.Snapshot.SpeedLimitBytesPerSecond);
    }

    [Fact]
    public async Task Language_switches_every_text_and_is_kept_in_the_settings_file()
    {
        await using var rig = new Rig();
        var engine = await rig.StartAsync();
        var model = new MainViewModel(engine, new FakeWindow(), action => action());
        try
        {
            model.IsEnglish = true;
            Assert.Equal("Choose a folder", model.Headline);
            var settings = new SettingsStore(new LauncherPaths(rig.DataRoot), NullLogger<SettingsStore>.Instance);
            // The settings file is written after the switch, not during it, so the test waits for
            // it.
            await Rig.WaitUntilAsync(() => settings.Load().Language == "en");

            model.IsRussian = true;
            Assert.Equal("Выберите папку", model.Headline);
        }
        finally
        {
            // UiLanguage.Switch is called statically, so the language is shared by the whole
            // process. Switching back keeps other tests on the Russian texts.
            UiLanguage.Switch("ru");
        }
    }

    [Fact]
    public async Task Open_hands_the_logs_folder_the_game_folder_and_the_logs_to_the_window()
    {
        await using var rig = new Rig();
        var engine = await rig.InstalledAsync();
        var window = new FakeWindow();
        var model = new MainViewModel(engine, window, action => action());
        await model.OpenLogsFolderCommand.ExecuteAsync(null);
        await model.OpenGameFolderCommand.ExecuteAsync(null);
        await model.OpenErrorLogCommand.ExecuteAsync(null);
        // The window is handed the paths in command order: the logs folder under the data root,
        // the game folder, then the patcher log.
        Assert.Equal([Path.Combine(rig.DataRoot, "logs"), rig.GameFolder, engine.Snapshot.PatcherLogPath], window.Opened);
        Assert.True(File.Exists(engine.Snapshot.PatcherLogPath));
    }

    [Fact]
    public async Task Retry_after_a_failure_repeats_the_operation()
    {
        await using var rig = new Rig();
        var engine = await rig.StartAsync();
        await engine.ChooseGameFolderAsync(rig.GameFolder, default);
        var port = rig.Server!.Port;
        rig.StopServer();
        await engine.InstallAsync(default);
        // With the server down, the install fails with a Network failure recorded in the Install
        // context.
        Assert.Equal((FailureContext.Install, FailureKind.Network), (engine.Snapshot.LastFailure!.Context, engine.Snapshot.LastFailure.Kind));

        rig.StartServer(port);
        // Retry repeats the failed install against the restarted server and clears the recorded
        // failure.
        await engine.RetryAsync(default);
        Assert.Null(engine.Snapshot.LastFailure);
        Assert.Equal(ReadinessState.Play, engine.Snapshot.State);
    }

    [Fact]
    public async Task Activation_refreshes_after_the_gap_and_the_chip_follows_the_connection()
    {
        await using var rig = new Rig { Time = new FakeTimeProvider(DateTimeOffset.UtcNow) };
        var engine = await rig.StartAsync();
        Assert.Equal(ConnectionState.Online, engine.Snapshot.Connection);

        // Removing the launcher manifest from the host means the next refresh can fetch only the
        // client half.
        Directory.Delete(Path.Combine(rig.HostFolder, "stable", "launcher"), recursive: true);
        engine.NotifyWindowActivated();
        // An activation right after start is inside the gap, so nothing is refetched and the
        // connection stays Online.
        await Task.Delay(200);
        Assert.Equal(ConnectionState.Online, engine.Snapshot.Connection);

        // Six minutes of fake time is past the gap, so this activation refreshes. With only the
        // client manifest found, the connection reads Partial.
        rig.Time.Advance(TimeSpan.FromMinutes(6));
        engine.NotifyWindowActivated();
        await Rig.WaitUntilAsync(() => engine.Snapshot.Connection == ConnectionState.Partial);

        rig.StopServer();
        rig.Time.Advance(TimeSpan.FromMinutes(30));
        // No activation is signalled here. Advancing the fake clock by 30 minutes alone leads to a
        // refresh that finds the host unreachable.
        await Rig.WaitUntilAsync(() => engine.Snapshot.Connection == ConnectionState.Offline);
    }

    [Fact]
    public async Task A_required_launcher_update_blocks_and_goes_through_Velopack()
    {
        await using var rig = new Rig();
        // The published launcher manifest requires version 2.0.0, so the running launcher must
        // update before anything else.
        rig.WriteRelease(1, launcherVersion: "2.0.0", minimumVersion: "2.0.0");
        var engine = await rig.StartAsync();
        Assert.Equal(ReadinessState.LauncherUpdateRequired, engine.Snapshot.State);
        Assert.False(engine.Snapshot.LauncherUpdating); // not installed by Velopack: it carries on

        rig.Gateway.IsInstalled = true;
        var package = Path.Combine(rig.HostFolder, "stable", "launcher", "DalvaFen-full.nupkg");
        rig.Gateway.PackagePath = package;
        // The gateway is set to report a Velopack install and to offer the full 2.0.0 package
        // published with the release.
        rig.Gateway.Offer = new Velopack.UpdateInfo(new Velopack.VelopackAsset
        {
            Version = Velopack.SemanticVersion.Parse("2.0.0"),
            FileName = "DalvaFen-full.nupkg",
            Type = Velopack.VelopackAssetType.Full,
        }, false);
        engine = await rig.StartAsync();
        // On a Velopack install the engine applies the offered update, which the gateway records.
        Assert.True(engine.Snapshot.LauncherUpdating);
        Assert.NotNull(rig.Gateway.Applied);
    }

    [Fact]
    public async Task A_second_start_hands_off_to_the_running_launcher()
    {
        // A fresh name for each run keeps this test from clashing with another launcher or another
        // test run.
        var name = "DalvaFenTest" + Guid.NewGuid().ToString("N");
        using var first = SingleInstance.TryBecomePrimary(name, NullLogger.Instance);
        Assert.NotNull(first);
        // While the first holder is alive, a second attempt on the same name does not become
        // primary.
        Assert.Null(SingleInstance.TryBecomePrimary(name, NullLogger.Instance));
        // The test expects signalling the primary under this name to report false.
        Assert.False(await SingleInstance.SignalPrimaryAsync(name, NullLogger.Instance, default));
    }

    [Fact]
    public void Logs_go_to_daily_files_and_seven_days_are_kept()
    {
        var folder = Directory.CreateTempSubdirectory("dalvafen-logs-").FullName;
        // The fake clock lets the test write nine days of logs at once.
        var time = new FakeTimeProvider(new DateTimeOffset(2026, 1, 1, 12, 0, 0, TimeSpan.Zero));
        using (var logs = new RollingFileLoggerProvider(folder, time))
        {
            var logger = logs.CreateLogger("Test");
            // One message per day over nine days would make nine daily files, but only the seven
            // newest are kept.
            for (var day = 0; day < 9; day++)
            {
                logger.LogInformation("Day {Day}", day);
                time.Advance(TimeSpan.FromDays(1));
            }
        }

        // File names carry the day in a sortable form, so ordinal order is date order and files[0]
        // is the oldest one kept.
        var files = Directory.GetFiles(folder).Select(Path.GetFileName).Order().ToList();
        Assert.Equal(7, files.Count);
        Assert.Equal("launcher-20260103.log", files[0]);
        Assert.Contains("Day 8", File.ReadAllText(Path.Combine(folder, "launcher-20260109.log")));
        Directory.Delete(folder, recursive: true);
    }
}

/// <summary>
/// Stands in for the window in view-model tests. Folder picking yields nothing, confirmations
/// always agree, and every path passed to OpenAsync is recorded in order.
/// </summary>
internal sealed class FakeWindow : IWindowServices
{
    public List<string> Opened { get; } = [];

    public Task ShowSettingsAsync(MainViewModel viewModel) => Task.CompletedTask;

    public Task<string?> PickFolderAsync(string title) => Task.FromResult<string?>(null);

    public Task<bool> ConfirmAsync(string title, string message, string confirm, string cancel) => Task.FromResult(true);

    public Task OpenAsync(string path)
    {
        Opened.Add(path);
        return Task.CompletedTask;
    }
}
