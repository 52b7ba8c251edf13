/*
 * Builds a complete launcher setup inside one temporary folder for integration tests. The
 * constructor publishes release 1 with ReleasePublisher and serves it over loopback. WriteRelease
 * can publish later releases, and the key that Publish returns becomes the only key Setup trusts.
 * StartAsync composes the engine the way the program does, with fakes for disk space, the game
 * process probe and the Velopack gateway. The shell patcher and FakeProbe share the game.running
 * marker, so a test sees a game start when the patcher touches that file in the folder it is
 * given.
 */
using System.Text.Json.Nodes;
using DalvaFen.Core.App;
using DalvaFen.Core.Client;
using DalvaFen.Core.Manifests;
using DalvaFen.Core.Play;
using DalvaFen.Core.SelfUpdate;
using DalvaFen.Core.Shell;
using DalvaFen.Stubs.ContentHost;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;
using Velopack;

namespace DalvaFen.Tests;

/// <summary>
/// A temporary world for one test: a release published by the stand-in content host and served on
/// loopback, a data root, a game folder, and the engine the program composes over them.
/// </summary>
internal sealed class Rig : IAsyncDisposable
{
    /// <summary>A patcher that, outside a dry run, starts "the game": the marker the probe looks for.</summary>
    public const string Patcher = "#!/bin/sh\necho patcher \"$@\"\ncase \"$*\" in *--dry-run*) exit 0;; esac\ntouch \"$2/game.running\"\n";

    /// <summary>
    /// The release is written before the server starts, so the first request already finds it.
    /// </summary>
    public Rig()
    {
        Root = Directory.CreateTempSubdirectory("dalvafen-").FullName;
        Directory.CreateDirectory(GameFolder);
        WriteRelease(1);
        Server = new ContentServer(HostFolder);
    }

    public string Root { get; }
    public string HostFolder => Path.Combine(Root, "host");
    public string DataRoot => Path.Combine(Root, "data");
    public string GameFolder => Path.Combine(Root, "game");
    public ContentServer? Server { get; private set; }
    /// <summary>
    /// Replaced on every publish, so an engine started afterwards trusts only the newest release's
    /// key.
    /// </summary>
    public string Key { get; private set; } = "";
    public FakeProbe Probe { get; } = new();
    public FakeGateway Gateway { get; } = new();
    /// <summary>
    /// When set before StartAsync, the engine runs on this fake clock; otherwise it runs on the
    /// system clock.
    /// </summary>
    public FakeTimeProvider? Time { get; set; }
    /// <summary>
    /// When set, the limit is applied to each new engine before it starts.
    /// </summary>
    public long? DownloadLimit { get; set; }
    public LauncherEngine? Engine { get; private set; }

    /// <summary>Publishes a release: sequence N, with program files, the kit and the config template.</summary>
    public void WriteRelease(long sequence, Action<string>? change = null, string patcher = Patcher,
        string launcherVersion = "1.0.0", string minimumVersion = "1.0.0")
    {
        // Each sequence gets its own input folder, so earlier inputs are left as they were.
        var input = Path.Combine(Root, "input" + sequence);
        Write(input, "program/.build.info", "Branch!STRING:0|Active!DEC:1|Version!STRING:0\neu|1|3.3.5.12340\n");
        // The sequence number in the text makes this file's content differ from one release to the
        // next.
        Write(input, "program/Data/common.MPQ", "common data " + sequence);
        Write(input, "program/readme.txt", "read me");
        Write(input, "kit/wow-patcher.exe", patcher);
        Write(input, "kit/certs/realm.cer", "certificate");
        Write(input, "config/Config.wtf", "SET locale \"ruRU\"\n");
        // Runs after the default files are written and before release.json, so it can replace, add
        // or delete files that go into the release.
        change?.Invoke(input);
        File.WriteAllText(Path.Combine(input, "release.json"), new JsonObject
        {
            ["sequence"] = sequence,
            ["clientBuild"] = 12340,
            ["gameVersion"] = "3.3.5",
            ["minimumLauncherVersion"] = "1.0.0",
            ["kitSource"] = new JsonObject { ["url"] = "https://kit.example/" },
            ["launch"] = new JsonObject { ["configName"] = "WTF/Config.wtf", ["timeoutSeconds"] = 30 },
            ["realms"] = new JsonArray(new JsonObject
            {
                ["id"] = "main", ["name"] = "Main", ["portal"] = "logon.example", ["serverCert"] = "certs/realm.cer",
            }),
            ["links"] = new JsonObject { ["register"] = "https://example/register", ["support"] = "https://example/support" },
            ["launcher"] = new JsonObject
            {
                ["version"] = launcherVersion, ["minimumVersion"] = minimumVersion,
                ["fullPackage"] = "DalvaFen-full.nupkg", ["setup"] = "DalvaFen-Setup.exe",
            },
        }.ToJsonString());
        // Publishes the input into the host folder under the stable channel and keeps the returned
        // key for Setup.
        Key = ReleasePublisher.Publish(input, HostFolder, "stable");
    }

    public static void Write(string root, string path, string text)
    {
        var full = Path.Combine(root, path);
        // Creates any missing parent folders, so nested paths such as kit/certs/realm.cer work.
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
    }

    public void StopServer()
    {
        Server?.Dispose();
        // Cleared so that a second StopServer, or DisposeAsync, does nothing more.
        Server = null;
    }

    /// <summary>
    /// Reusing the old port lets an engine that was set up earlier reach the restarted server at
    /// the same address.
    /// </summary>
    public void StartServer(int port) => Server = new ContentServer(HostFolder, port);

    public LauncherEngineSetup Setup(int? port = null) => new()
    {
        Paths = new LauncherPaths(DataRoot),
        Host = new Uri($"http://127.0.0.1:{port ?? Server!.Port}/"),
        Keys = new TrustedKeys([Key]),
        SettingsStore = new SettingsStore(new LauncherPaths(DataRoot), NullLogger<SettingsStore>.Instance),
        SelfUpdater = new VelopackSelfUpdater(Gateway, NullLogger<VelopackSelfUpdater>.Instance),
        LoggerFactory = NullLoggerFactory.Instance,
        Time = (TimeProvider?)Time ?? TimeProvider.System,
        DiskSpace = new FakeDiskSpace(),
        Probe = Probe,
        ManifestRetryDelay = TimeSpan.FromMilliseconds(10),
        SessionOptions = Quick,
        EngineOptions = new LauncherEngineOptions { SessionOptions = Quick },
    };

    /// <summary>
    /// Polls every 20 ms and gives a game 200 ms to appear, so session tests finish quickly.
    /// </summary>
    public static GameSessionOptions Quick { get; } = new()
    {
        PollInterval = TimeSpan.FromMilliseconds(20),
        AppearanceGrace = TimeSpan.FromMilliseconds(200),
        AppearancePollInterval = TimeSpan.FromMilliseconds(20),
    };

    /// <summary>Composes and starts the engine as the program does.</summary>
    public async Task<LauncherEngine> StartAsync(int? port = null)
    {
        // Disposes any earlier engine first, so a restart leaves only one engine working on the
        // data root.
        if (Engine is not null)
        {
            await Engine.DisposeAsync();
        }

        Engine = LauncherComposition.Create(Setup(port));
        if (DownloadLimit is { } limit)
        {
            // The limit is set before StartAsync, so it is in force from the moment the engine
            // starts.
            await Engine.SetSpeedLimitAsync(limit, default);
        }

        await Engine.StartAsync(default);
        return Engine;
    }

    /// <summary>Chooses the game folder, installs into it and acknowledges the first-start notice.</summary>
    public async Task<LauncherEngine> InstalledAsync()
    {
        var engine = await StartAsync();
        // Fails the test at once if the folder is refused, rather than later at the state check.
        Assert.True((await engine.ChooseGameFolderAsync(GameFolder, default)).Accepted);
        await engine.InstallAsync(default);
        await engine.AcknowledgeFirstStartNoticeAsync(default);
        // After the install and the notice the engine must be ready to play; any other state fails
        // the test here.
        Assert.Equal(ReadinessState.Play, engine.Snapshot.State);
        return engine;
    }

    public static async Task WaitUntilAsync(Func<bool> condition, int seconds = 10)
    {
        // Checks every 20 ms, 50 times per second of the budget, so the default 10 seconds allows
        // 500 checks.
        for (var i = 0; i < seconds * 50 && !condition(); i++)
        {
            await Task.Delay(20);
        }

        // The condition is checked once more, so one that turns true during the last delay still
        // passes.
        Assert.True(condition());
    }

    public async ValueTask DisposeAsync()
    {
        // The engine is disposed first, while the server is still up, then the server, then the
        // folder.
        if (Engine is not null)
        {
            await Engine.DisposeAsync();
        }

        StopServer();
        // A folder that is still in use is left behind rather than failing the test.
        try
        {
            Directory.Delete(Root, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}

/// <summary>
/// By default it reports 100L &lt;&lt; 30 bytes, which is 100 GiB. Free can be set, which changes
/// what every path reports.
/// </summary>
internal sealed class FakeDiskSpace(long free = 100L << 30) : IDiskSpace
{
    public long Free { get; set; } = free;

    /// <summary>
    /// Ignores the path, so every location reports the same free space.
    /// </summary>
    public long GetAvailableFreeBytes(string path) => Free;
}

/// <summary>A process probe that sees a game while the marker the test patcher writes is in the folder.</summary>
internal sealed class FakeProbe : IGameProcessProbe
{
    public const string Marker = "game.running";

    /// <summary>
    /// Returns the single process id 4242 while the marker is present, otherwise none.
    /// </summary>
    public IReadOnlyList<int> FindProcessesUnder(string folder) => File.Exists(Path.Combine(folder, Marker)) ? [4242] : [];
}

/// <summary>The test double of the Velopack seam its doc names.</summary>
internal sealed class FakeGateway : IVelopackGateway
{
    /// <summary>
    /// Off by default; the self-update tests show that false yields NotInstalled.
    /// </summary>
    public bool IsInstalled { get; set; }
    public string CurrentVersion { get; set; } = "1.0.0";
    /// <summary>
    /// CheckForUpdatesAsync returns this as it is, so null means the feed offers nothing.
    /// </summary>
    public UpdateInfo? Offer { get; set; }
    public Exception? DownloadFailure { get; set; }
    public VelopackAsset? PendingRestart { get; set; }
    public string PackagePath { get; set; } = "";
    public VelopackAsset? Applied { get; private set; }

    public Task<UpdateInfo?> CheckForUpdatesAsync(CancellationToken cancellationToken) => Task.FromResult(Offer);

    /// <summary>
    /// Returns PackagePath for any asset.
    /// </summary>
    public string LocalPackagePath(VelopackAsset asset) => PackagePath;

    public Task DownloadAsync(UpdateInfo update, ExpectedPackage expected, Action<int> progress, CancellationToken cancellationToken)
    {
        // Either throws the configured failure or stages the offered full release as pending, the
        // state a finished download leaves.
        if (DownloadFailure is not null)
        {
            throw DownloadFailure;
        }

        PendingRestart = update.TargetFullRelease;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only records the asset, so tests can check what would have been applied.
    /// </summary>
    public void ApplyAndRestart(VelopackAsset asset) => Applied = asset;
}
