using System.Text.Json.Nodes;
using Avalonia;
using DalvaFen.Core.App;
using DalvaFen.Core.Manifests;
using DalvaFen.Core.SelfUpdate;
using DalvaFen.Core.Shell;
using DalvaFen.Core.Shell.Logging;
using Microsoft.Extensions.Logging;
using Velopack;

namespace DalvaFen;

public static class Program
{
    /// <summary>The setting beside the executable; <c>--config PATH</c> names another.</summary>
    public const string SettingFileName = "launcher.json";

    [STAThread]
    public static int Main(string[] args)
    {
        // Velopack's hooks run first: an install, update or uninstall step exits here.
        VelopackApp.Build().Run();

        var index = Array.IndexOf(args, "--config");
        var settingPath = index >= 0 && index + 1 < args.Length
            ? args[index + 1]
            : Path.Combine(AppContext.BaseDirectory, SettingFileName);
        JsonNode? setting;
        try
        {
            setting = JsonNode.Parse(File.ReadAllText(settingPath));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            Console.Error.WriteLine($"The launcher setting {settingPath} cannot be read: {e.Message}");
            return 2;
        }

        if (setting?["host"]?.GetValue<string>() is not { } host || !Uri.TryCreate(host, UriKind.Absolute, out var hostUri))
        {
            Console.Error.WriteLine($"The launcher setting {settingPath} names no content host.");
            return 2;
        }

        var channel = setting["channel"]?.GetValue<string>() ?? "stable";
        var keys = setting["trustedKeys"]?.AsArray().Select(k => k!.GetValue<string>()).ToList() ?? [];
        var paths = new LauncherPaths(setting["dataRoot"]?.GetValue<string>()
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalvaFen"));

        var logFiles = new RollingFileLoggerProvider(paths.LogsDirectory, TimeProvider.System);
        using var loggerFactory = LoggerFactory.Create(b => b.AddProvider(logFiles).SetMinimumLevel(LogLevel.Information));
        var logger = loggerFactory.CreateLogger(typeof(Program));
        try
        {
            using var instance = SingleInstance.TryBecomePrimary(SingleInstance.DefaultName, logger);
            if (instance is null)
            {
                SingleInstance.SignalPrimaryAsync(SingleInstance.DefaultName, logger, CancellationToken.None).GetAwaiter().GetResult();
                logger.LogInformation("Another launcher is running; this start exits");
                return 0;
            }

            var settingsStore = new SettingsStore(paths, loggerFactory.CreateLogger<SettingsStore>());
            var engine = LauncherComposition.Create(new LauncherEngineSetup
            {
                Paths = paths,
                Host = hostUri,
                Channel = channel,
                Keys = new TrustedKeys(keys),
                SettingsStore = settingsStore,
                SelfUpdater = new VelopackSelfUpdater(new VelopackGateway(hostUri, channel), loggerFactory.CreateLogger<VelopackSelfUpdater>()),
                LoggerFactory = loggerFactory,
            });
            try
            {
                UiLanguage.Switch(settingsStore.Load().Language);
                AppBuilder.Configure(() => new App(new ShellServices(loggerFactory, engine, instance)))
                    .UsePlatformDetect()
                    .LogToTrace()
                    .StartWithClassicDesktopLifetime(args);
            }
            finally
            {
                engine.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }

            return 0;
        }
        catch (Exception e)
        {
            logger.LogCritical(e, "The launcher stopped on an unhandled exception");
            throw;
        }
        finally
        {
            logFiles.Dispose();
        }
    }
}
