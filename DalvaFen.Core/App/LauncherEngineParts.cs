using DalvaFen.Core.Client;
using DalvaFen.Core.Downloads;
using DalvaFen.Core.Manifests;
using DalvaFen.Core.Play;
using DalvaFen.Core.SelfUpdate;
using DalvaFen.Core.Shell;

namespace DalvaFen.Core.App;

/// <summary>
/// The launcher engine's owned capability trees, grouped so the composition root can
/// hand the engine one value instead of a dozen parameters.
/// </summary>
public sealed record LauncherEngineParts(
    LauncherPaths Paths,
    ISettingsStore SettingsStore,
    ManifestService Manifests,
    ISelfUpdater SelfUpdater,
    GameFolderRules FolderRules,
    ClientChecker Checker,
    IClientInstaller Installer,
    IKitStore Kits,
    IConfigTemplateStore Templates,
    IPlayService Play,
    IObjectDownloader Downloader,
    IGameProcessProbe Probe,
    DryRunRecordStore DryRuns,
    TimeProvider Time,
    bool HasTrustedKeys,
    IReadOnlyList<IDisposable> Owned);
