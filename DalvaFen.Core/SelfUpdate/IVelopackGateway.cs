using Velopack;

namespace DalvaFen.Core.SelfUpdate;

/// <summary>
/// The narrow seam Velopack owns. Holding it forces Velopack details (assets,
/// staging, <c>applyAtRestart</c>) to stay out of <see cref="VelopackSelfUpdater"/>,
/// and lets the decision logic be tested without the Velopack API, which cannot
/// run outside an installed layout.
/// </summary>
public interface IVelopackGateway
{
    /// <summary>
    /// False on a portable / EXE run. Velopack's real manager throws
    /// <see cref="NotInstalledException"/> here, so it must be checked first.
    /// </summary>
    bool IsInstalled { get; }

    /// <summary>The version Velopack sees running — the launcher's own.</summary>
    string CurrentVersion { get; }

    /// <summary>Any release newer than the running one, or null.</summary>
    Task<UpdateInfo?> CheckForUpdatesAsync(CancellationToken cancellationToken);

    /// <summary>Where a package asset is, or would be, staged locally.</summary>
    string LocalPackagePath(VelopackAsset asset);

    /// <summary>Stages a package and verifies it against the expected hash and size.</summary>
    Task DownloadAsync(UpdateInfo update, ExpectedPackage expected, Action<int> progress, CancellationToken cancellationToken);

    /// <summary>The staged asset, or null when nothing is staged.</summary>
    VelopackAsset? PendingRestart { get; }

    /// <summary>Hands the staged package to Velopack's updater and restarts.</summary>
    void ApplyAndRestart(VelopackAsset asset);
}
