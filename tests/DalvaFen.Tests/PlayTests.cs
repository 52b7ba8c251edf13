/*
 * Tests the play path. PlayService is driven through one fake that serves as the kit store, config
 * template store, config writer, patcher runner and process probe, so each failure can be forced
 * from a single field. The later tests run the real pieces instead: KitStore against a served
 * object store, GameConfigWriter on disk, and PatcherRunner on a shell script. Every test works
 * under a fresh temporary folder that Dispose deletes with all its contents.
 */
using System.ComponentModel;
using DalvaFen.Core.Downloads;
using DalvaFen.Core.Manifests;
using DalvaFen.Core.Play;
using DalvaFen.Core.Shell;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;

namespace DalvaFen.Tests;

public class PlayTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance of the class for each test, so each test gets its own folder.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("dalvafen-play-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// The kit lists the patcher and the realm certificate. The request's realm names
    /// certs/realm.cer, so the default request refers only to files in this kit.
    /// </summary>
    private static readonly FileGroup Kit = new("kit", "owned",
        [new("wow-patcher.exe", new string('a', 64), 1), new("certs/realm.cer", new string('b', 64), 1)]);

    private static readonly FileGroup Config = new("config", "create-once", [new("Config.wtf", new string('c', 64), 1)]);

    /// <summary>
    /// Builds a request for kit1 under the test folder, with the config named WTF/Config.wtf and
    /// one realm. Callers may pass a different kit to break the manifest.
    /// </summary>
    private PlayRequest Request(FileGroup? kit = null) => new(_root, "kit1", kit ?? Kit, Config,
        new LaunchSettings("WTF/Config.wtf", 30), new Realm("main", "Main", "logon.example", "certs/realm.cer"));

    /// <summary>
    /// One object implements all five seams, and each public field picks how one seam behaves.
    /// EnsureAsync throws, so any play that tried to install the kit would fail the test instead of
    /// passing silently.
    /// </summary>
    private sealed class Fakes : IKitStore, IConfigTemplateStore, IGameConfigWriter, IPatcherRunner, IGameProcessProbe
    {
        public KitStatus Status = KitStatus.Ready;
        public Exception? ConfigFailure;
        /// <summary>
        /// By default the patcher run succeeds with exit code 0 and no timeout.
        /// </summary>
        public Func<Task<PatcherRunResult>> Run = () => Task.FromResult(new PatcherRunResult(true, false, 0, "patcher.log"));
        /// <summary>
        /// This receives the probe count, so a test can script the game appearing and leaving by
        /// call number.
        /// </summary>
        public Func<int, bool> Running = _ => false;
        /// <summary>
        /// The counter lives on the fake, so it carries over between plays on the same service.
        /// </summary>
        private int _probes;

        public string KitDirectory(string kitId) => "/kits/" + kitId;
        public Task<string> EnsureAsync(string kitId, FileGroup kit, IObjectDownloader downloader, IProgress<DownloadProgress> progress, CancellationToken cancellationToken) => throw new NotSupportedException();
        /// <summary>
        /// Only a Ready status comes without a second path; every other status also reports
        /// /kits/x.
        /// </summary>
        public Task<KitCheckResult> QuickCheckAsync(string kitId, FileGroup kit, CancellationToken cancellationToken) =>
            Task.FromResult(new KitCheckResult(Status, "/kits/" + kitId, Status == KitStatus.Ready ? null : "/kits/x"));
        public void DeleteOtherKits(string currentKitId) { }
        public Task<string> GetTemplateAsync(FileGroup config, IObjectDownloader downloader, CancellationToken cancellationToken) => Task.FromResult("template");
        public GameConfigChange EnsurePortal(string gameFolder, string configName, string templatePath, string portal) =>
            ConfigFailure is null ? GameConfigChange.Unchanged : throw ConfigFailure;
        public Task<PatcherRunResult> RunAsync(PatcherInvocation invocation, CancellationToken cancellationToken) => Run();
        /// <summary>
        /// The count is passed to Running before it is incremented, so the first probe sees 0.
        /// </summary>
        public IReadOnlyList<int> FindProcessesUnder(string folder) => Running(_probes++) ? [1] : [];
    }

    /// <summary>
    /// Delay is replaced by a one-millisecond Task.Delay that honours the token, so waits made
    /// through it do not take the configured full second.
    /// </summary>
    private static PlayService Service(Fakes f) => new(f, f, f, f, f, null!, new GameSessionOptions
    {
        AppearanceGrace = TimeSpan.FromSeconds(1), AppearancePollInterval = TimeSpan.FromSeconds(1), PollInterval = TimeSpan.FromSeconds(1),
        Delay = (_, token) => Task.Delay(1, token),
    }, NullLogger<PlayService>.Instance);

    [Fact]
    public async Task Play_maps_every_way_a_start_can_fail()
    {
        // Each case gets a fresh fake and a fresh service, so no probe count or busy state leaks
        // from one case to the next.
        async Task<PlayResult> Play(Action<Fakes> arrange, FileGroup? kit = null)
        {
            var fakes = new Fakes();
            arrange(fakes);
            using var service = Service(fakes);
            return await service.PlayAsync(Request(kit), default);
        }

        // Skip(1) drops wow-patcher.exe, leaving a kit with only the certificate, and that kit is
        // reported as an invalid manifest.
        Assert.Equal(PlayFailureKind.InvalidManifest, (await Play(_ => { }, Kit with { Files = Kit.Files.Skip(1).ToList() })).Failure);
        Assert.Equal(PlayFailureKind.GameRunning, (await Play(f => f.Running = _ => true)).Failure);
        Assert.Equal(PlayFailureKind.KitNotInstalled, (await Play(f => f.Status = KitStatus.NotInstalled)).Failure);
        Assert.Equal(PlayFailureKind.KitChanged, (await Play(f => f.Status = KitStatus.Changed)).Failure);
        Assert.Equal(PlayFailureKind.KitRemoved, (await Play(f => f.Status = KitStatus.Vanished)).Failure);
        // A LauncherException thrown by the config writer becomes a Preparation failure that keeps
        // its own FailureKind, here Files.
        var config = await Play(f => f.ConfigFailure = new LauncherException(FailureKind.Files, "locked") { Path = "WTF/Config.wtf" });
        Assert.Equal((PlayFailureKind.Preparation, FailureKind.Files), (config.Failure, config.Preparation));
        // A patcher file that cannot be found is reported as a removed kit, while a Win32Exception
        // on start means the patcher did not start.
        Assert.Equal(PlayFailureKind.KitRemoved, (await Play(f => f.Run = () => throw new FileNotFoundException())).Failure);
        Assert.Equal(PlayFailureKind.PatcherNotStarted, (await Play(f => f.Run = () => throw new Win32Exception(13))).Failure);
        // A run that neither succeeds nor times out is a failure and carries its exit code, 3
        // here. A run flagged as timed out, with no exit code, is reported as PatcherTimedOut
        // instead.
        var failed = await Play(f => f.Run = () => Task.FromResult(new PatcherRunResult(false, false, 3, "log")));
        Assert.Equal((PlayOutcome.Failed, PlayFailureKind.PatcherFailed, 3), (failed.Outcome, failed.Failure, failed.ExitCode));
        Assert.Equal(PlayFailureKind.PatcherTimedOut, (await Play(f => f.Run = () => Task.FromResult(new PatcherRunResult(false, true, null, "log")))).Failure);
    }

    [Fact]
    public async Task Play_is_busy_while_another_runs_and_tells_a_game_that_appeared_from_one_that_did_not()
    {
        // The gate holds the first play inside the patcher run until the test releases it.
        var gate = new TaskCompletionSource<PatcherRunResult>();
        // Probe 0, the check before the first start, sees no game. Probes 1 and 2 see it. From
        // probe 3 on the game is gone, which lets the session end and makes the later play find no
        // game.
        var fakes = new Fakes { Run = () => gate.Task, Running = probe => probe > 0 && probe < 3 };
        using var service = Service(fakes);
        // This call is not awaited. The first play stays parked on the gate, so the service is
        // still busy for the next two calls.
        var first = service.PlayAsync(Request(), default);
        Assert.Equal(PlayFailureKind.Busy, (await service.PlayAsync(Request(), default)).Failure);
        Assert.Equal(PlayFailureKind.Busy, (await service.DryRunAsync(Request(), default)).Failure);
        gate.SetResult(new PatcherRunResult(true, false, 0, "log"));
        var started = await first;
        Assert.Equal(PlayOutcome.Started, started.Outcome);
        // This completes once the probe stops reporting the game.
        await started.Session!.Ended;

        // The probe count is now past 2, so this play runs the patcher but never sees a game and
        // returns no session.
        var nothing = await service.PlayAsync(Request(), default);
        Assert.Equal((PlayOutcome.StartedButNoGame, null), (nothing.Outcome, nothing.Session));
    }

    [Fact]
    public async Task The_kit_is_ensured_checked_refreshed_and_old_kits_deleted()
    {
        // Only the test moves the fake clock, so the time-based status near the end is
        // deterministic.
        var time = new FakeTimeProvider();
        var paths = new LauncherPaths(_root);
        var store = new KitStore(paths, new KitStoreOptions(), time, NullLogger<KitStore>.Instance);
        var content = new Dictionary<string, string> { ["wow-patcher.exe"] = "patcher", ["certs/realm.cer"] = "cert" };
        // Each entry hashes its text by way of the scratch file and takes the text's length as its
        // size. Write is a local function declared below, which C# allows to be called before its
        // declaration.
        var files = content.Select(c => new ManifestFile(c.Key, PlayFiles.Sha256Of(Write(c.Value)), c.Value.Length)).ToList();
        var kit = new FileGroup("kit", "owned", files);
        string Write(string text)
        {
            var path = Path.Combine(_root, "scratch");
            File.WriteAllText(path, text);
            return path;
        }

        using var server = new Stubs.ContentHost.ContentServer(Path.Combine(_root, "served"));
        foreach (var file in files)
        {
            // Each object is served at objects/<first two characters of its hash>/<hash>, which is
            // where the downloader has to find it for EnsureAsync to succeed.
            Rig.Write(Path.Combine(_root, "served", "objects", file.Sha256[..2]), file.Sha256, content[file.Path]);
        }

        using var downloader = new HttpObjectDownloader(server.Address, new ObjectDownloaderOptions(), NullLogger<HttpObjectDownloader>.Instance);
        // A stray kit directory, placed so that DeleteOtherKits has something to remove.
        Directory.CreateDirectory(paths.KitDirectory("old1"));
        var directory = await store.EnsureAsync("kit1", kit, downloader, null!, default);
        Assert.Equal("patcher", File.ReadAllText(Path.Combine(directory, "wow-patcher.exe")));
        store.DeleteOtherKits("kit1");
        // Only the kit1 directory survives the cleanup.
        Assert.Equal([directory], Directory.GetDirectories(paths.KitRoot));

        var patcher = Path.Combine(directory, "wow-patcher.exe");
        // Moves the patcher's timestamp an hour ahead without changing its bytes. The check still
        // reports Ready, and the kit record now holds the new timestamp, as the next lines read
        // back.
        File.SetLastWriteTimeUtc(patcher, DateTime.UtcNow.AddHours(1));
        Assert.Equal(KitStatus.Ready, (await store.QuickCheckAsync("kit1", kit, default)).Status);
        var record = System.Text.Json.JsonSerializer.Deserialize(File.ReadAllBytes(Path.Combine(directory, KitStore.RecordFileName)), PlayJsonContext.Default.KitRecord)!;
        Assert.Equal(File.GetLastWriteTimeUtc(patcher), record.Files.Single(f => f.Path == "wow-patcher.exe").LastWriteUtc);

        // "PATCHER" is 7 characters long, the same as "patcher", so the change can only be seen
        // from the content, not the size.
        File.WriteAllText(patcher, "PATCHER");
        Assert.Equal(KitStatus.Changed, (await store.QuickCheckAsync("kit1", kit, default)).Status);
        File.Delete(patcher);
        Assert.Equal(KitStatus.Vanished, (await store.QuickCheckAsync("kit1", kit, default)).Status);
        // The patcher is still missing. Once the fake clock has moved 11 minutes, the same check
        // reports Changed instead of Vanished.
        time.Advance(TimeSpan.FromMinutes(11));
        Assert.Equal(KitStatus.Changed, (await store.QuickCheckAsync("kit1", kit, default)).Status);
        // kit2 has no directory at all.
        Assert.Equal(KitStatus.NotInstalled, (await store.QuickCheckAsync("kit2", kit, default)).Status);
    }

    [Fact]
    public void The_config_writer_creates_updates_or_leaves_the_portal_line()
    {
        var writer = new GameConfigWriter(NullLogger<GameConfigWriter>.Instance);
        var template = Path.Combine(_root, "template.wtf");
        File.WriteAllText(template, "SET locale \"ruRU\"\n");
        // The first call creates WTF/Config.wtf from the template. Repeating the same portal
        // leaves the file alone, and a new portal rewrites it.
        Assert.Equal(GameConfigChange.Created, writer.EnsurePortal(_root, "WTF/Config.wtf", template, "one.example"));
        Assert.Equal(GameConfigChange.Unchanged, writer.EnsurePortal(_root, "WTF/Config.wtf", template, "one.example"));
        Assert.Equal(GameConfigChange.Updated, writer.EnsurePortal(_root, "WTF/Config.wtf", template, "two.example"));
        // The template's line is kept, and a single realmlist line carries the latest portal, with
        // no line left for the old one.
        Assert.Equal(["SET locale \"ruRU\"", "SET realmlist \"two.example\""], File.ReadAllLines(Path.Combine(_root, "WTF", "Config.wtf")));
        // A config name that climbs out of the game folder is refused.
        Assert.Throws<ArgumentException>(() => writer.EnsurePortal(_root, "../Config.wtf", template, "one.example"));
    }

    [Fact]
    public async Task The_patcher_runner_logs_its_output_and_stops_it_past_the_timeout()
    {
        var paths = new LauncherPaths(_root);
        var script = Path.Combine(_root, "wow-patcher.exe");
        // A shell script under the patcher's file name: it prints its first argument and sleeps
        // for the number of seconds given in its second.
        File.WriteAllText(script, "#!/bin/sh\necho \"patching $1\"\nsleep \"$2\"\n");
        // With a 2-second timeout, the 30-second sleep below runs past the limit.
        var runner = new PatcherRunner(paths, new PatcherRunnerOptions { Timeout = TimeSpan.FromSeconds(2) }, TimeProvider.System,
            NullLogger<PatcherRunner>.Instance);
        var done = await runner.RunAsync(new PatcherInvocation(script, ["game", "0"], _root), default);
        Assert.True(done.Succeeded);
        // The script's output ends up in the file at LogPath.
        Assert.Contains("patching game", File.ReadAllText(done.LogPath));

        var slow = await runner.RunAsync(new PatcherInvocation(script, ["slow", "30"], _root), default);
        Assert.Equal((false, true), (slow.Succeeded, slow.TimedOut));
        // A path that does not exist throws instead of returning a result.
        await Assert.ThrowsAsync<FileNotFoundException>(() => runner.RunAsync(new PatcherInvocation(script + ".gone", [], _root), default));
    }
}
