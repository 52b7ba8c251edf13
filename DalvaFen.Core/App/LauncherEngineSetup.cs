using DalvaFen.Core.Client;
using DalvaFen.Core.Downloads;
using DalvaFen.Core.Manifests;
using DalvaFen.Core.Play;
using DalvaFen.Core.SelfUpdate;
using DalvaFen.Core.Shell;
using Microsoft.Extensions.Logging;

namespace DalvaFen.Core.App;

/// <summary>
/// Everything <see cref="LauncherComposition.Create"/> needs that differs between hosts: the
/// storage roots (installed vs. repo-local dev), the launcher host, the trusted keys,
/// logging, and the settings/self-update seams (installed-client implementations on
/// the Avalonia side, recording fakes in tests). Everything with a sane default —
/// timer intervals, retry policies, the production sequence floors — is an option,
/// not a positional argument.
/// </summary>
public sealed class LauncherEngineSetup
{
    /// <summary>
    /// The required members must be set in the object initializer, and the compiler enforces that.
    /// Everything else falls back to the defaults below.
    /// </summary>
    public required LauncherPaths Paths { get; init; }
    public required Uri Host { get; init; }

    /// <summary>The signed-update channel.</summary>
    public string Channel { get; init; } = "stable";

    public required TrustedKeys Keys { get; init; }
    /// <summary>
    /// Production floors are the default, so only a host that sets Floors explicitly (such as a
    /// test) ever runs with different ones.
    /// </summary>
    public SequenceFloors Floors { get; init; } = ManifestTrust.ProductionFloors();
    public required ISettingsStore SettingsStore { get; init; }
    public required ISelfUpdater SelfUpdater { get; init; }
    public required ILoggerFactory LoggerFactory { get; init; }
    /// <summary>
    /// Injecting TimeProvider lets tests control the clock instead of waiting on real time.
    /// </summary>
    public TimeProvider Time { get; init; } = TimeProvider.System;
    public IDiskSpace DiskSpace { get; init; } = new DriveDiskSpace();
    /// <summary>
    /// This default is the Windows probe, so a host on another platform has to supply its own.
    /// </summary>
    public IGameProcessProbe Probe { get; init; } = new WindowsGameProcessProbe();

    public TimeSpan? ManifestRequestTimeout { get; init; }
    public TimeSpan? ManifestRetryDelay { get; init; }
    public ObjectDownloaderOptions DownloaderOptions { get; init; } = new();
    public PatcherRunnerOptions PatcherOptions { get; init; } = new();
    public GameSessionOptions SessionOptions { get; init; } = new();
    public KitStoreOptions KitOptions { get; init; } = new();
    public ClientInstallerOptions InstallerOptions { get; init; } = new();

    public LauncherEngineOptions EngineOptions { get; init; } = new();
}
