using DalvaFen.Core.Manifests;

namespace DalvaFen.Core.SelfUpdate;

/// <summary>
/// The launcher's own updater. Pinned to its own manifest — not the game
/// channel — and to a fixed feed, so its trust boundary is explicit.
/// </summary>
public interface ISelfUpdater
{
    /// <summary>
    /// False on a portable / EXE run, where there is no installed layout to swap.
    /// </summary>
    bool IsInstalled { get; }

    /// <summary>
    /// The launcher's own running version, never the installed game build.
    /// </summary>
    string RunningVersion { get; }

    /// <summary>Pure decision: optional, required, or nothing.</summary>
    UpdateDecision Decide(LauncherManifest manifest);

    /// <summary>
    /// Downloads the update in the background with the manifest's hash and
    /// size as the acceptance contract. Nothing is applied.
    /// </summary>
    Task<SelfUpdateResult> DownloadAsync(LauncherManifest manifest, IProgress<int> progress, CancellationToken cancellationToken);

    /// <summary>
    /// Applies a downloaded update and restarts. Also recovers a download that
    /// finished before a crash: the package is already staged, so this applies
    /// it rather than downloading again.
    /// </summary>
    Task<SelfUpdateResult> ApplyAndRestartAsync(LauncherManifest manifest, CancellationToken cancellationToken);
}
