/*
 * Builds the launcher's object graph from a setup object and wraps it in a LauncherEngine.
 * CreateParts builds one signature verifier used by the manifest acceptor, the cache and the HTTP
 * manifest source. It also builds one HttpClient, and one downloader that the installer and the
 * play service both use. The probe, disk-space checker, time source, settings store and
 * self-updater come from the setup unchanged. Objects this code creates and must release are kept
 * in an owned list. Create disposes that list if the engine constructor throws.
 */
using System.Net.Http;
using DalvaFen.Core.Client;
using DalvaFen.Core.Downloads;
using DalvaFen.Core.Manifests;
using DalvaFen.Core.Play;
using DalvaFen.Core.Shell;
using Microsoft.Extensions.Logging;

namespace DalvaFen.Core.App;

public static class LauncherComposition
{
    /// <summary>
    /// Composes the setup's parts into an engine. On throw every owned object is disposed
    /// before the exception propagates.
    /// </summary>
    public static LauncherEngine Create(LauncherEngineSetup setup)
    {
        ArgumentNullException.ThrowIfNull(setup);
        // CreateParts runs before the try because it disposes its own objects when it fails, so
        // the catch below only handles a failure in the engine constructor.
        LauncherEngineParts parts = CreateParts(setup);
        try
        {
            return new LauncherEngine(
                parts, setup.EngineOptions, setup.LoggerFactory.CreateLogger<LauncherEngine>());
        }
        catch
        {
            // The list order is play, HTTP client, then downloader, so play sessions stop before
            // the objects they use are disposed.
            foreach (IDisposable owned in parts.Owned)
            {
                owned.Dispose();
            }
            throw;
        }
    }

    public static LauncherEngineParts CreateParts(LauncherEngineSetup setup)
    {
        ArgumentNullException.ThrowIfNull(setup);
        ILoggerFactory loggers = setup.LoggerFactory;
        LauncherPaths paths = setup.Paths;
        // Only objects created here are added; the setup's own objects are never disposed by this
        // code.
        List<IDisposable> owned = [];
        try
        {
            // A single verifier instance means the network path and the cache check signatures
            // against the same keys.
            var verifier = new ManifestSignatureVerifier(setup.Keys);
            var acceptor = new ManifestAcceptor(verifier, setup.Floors);
            var cache = new ManifestCache(paths, verifier,
                loggers.CreateLogger<ManifestCache>());
            // The handler allows 10 seconds to connect and sends no cookies. It replaces pooled
            // connections after 5 minutes, so long runs pick up DNS changes.
            var http = new HttpClient(new SocketsHttpHandler
            {
                ConnectTimeout = TimeSpan.FromSeconds(10),
                UseCookies = false,
                PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            });
            // The client is added right after it is built, so a throw in any later constructor
            // still disposes it.
            owned.Add(http);
            var manifests = new ManifestService(
                new HttpManifestSource(http, setup.Host, setup.Channel, verifier,
                    loggers.CreateLogger<HttpManifestSource>(), null,
                    setup.ManifestRequestTimeout, setup.ManifestRetryDelay),
                acceptor, cache, loggers.CreateLogger<ManifestService>());
            var downloader = new HttpObjectDownloader(setup.Host, setup.DownloaderOptions,
                loggers.CreateLogger<HttpObjectDownloader>());
            owned.Add(downloader);
            var receipts = new ReceiptStore(loggers.CreateLogger<ReceiptStore>());
            var installer = new StageSwapInstaller(downloader, setup.Probe, setup.DiskSpace,
                new InstallPlanner(loggers.CreateLogger<InstallPlanner>()), receipts,
                setup.InstallerOptions, loggers.CreateLogger<StageSwapInstaller>());
            var kitStore = new KitStore(paths, setup.KitOptions,
                setup.Time, loggers.CreateLogger<KitStore>());
            var templateStore = new ConfigTemplateStore(paths, loggers.CreateLogger<ConfigTemplateStore>());
            var play = new PlayService(
                kitStore, templateStore,
                new GameConfigWriter(loggers.CreateLogger<GameConfigWriter>()),
                new PatcherRunner(paths, setup.PatcherOptions, setup.Time,
                    loggers.CreateLogger<PatcherRunner>()),
                setup.Probe, downloader, setup.SessionOptions,
                loggers.CreateLogger<PlayService>());
            // Inserting play at index 0 gives the order play, HTTP client, downloader.
            owned.Insert(0, play);   // sessions are stopped before their owner goes
            return new LauncherEngineParts(
                paths, setup.SettingsStore, manifests, setup.SelfUpdater,
                new GameFolderRules(paths, setup.DiskSpace, loggers.CreateLogger<GameFolderRules>()),
                new ClientChecker(receipts, loggers.CreateLogger<ClientChecker>()),
                installer, kitStore, templateStore, play, downloader, setup.Probe,
                new DryRunRecordStore(paths, loggers.CreateLogger<DryRunRecordStore>()),
                setup.Time, setup.Keys.Count > 0, owned);
        }
        catch
        {
            foreach (IDisposable item in owned)
            {
                item.Dispose();
            }
            // The bare throw rethrows the original exception with its stack trace intact.
            throw;
        }
    }
}
