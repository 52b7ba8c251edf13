using System.Reflection;
using Velopack;

namespace DalvaFen.Core.SelfUpdate;

/// <summary>
/// The real <see cref="IVelopackGateway"/>: Velopack's <see cref="UpdateManager"/> over a
/// <see cref="ManifestCheckedWebSource"/> whose feed lies under the content host's channel.
/// </summary>
public sealed class VelopackGateway : IVelopackGateway
{
    private readonly Uri _feed;
    private readonly UpdateManager _manager;

    /// <param name="host">The content host.</param>
    /// <param name="channel">The signed-update channel; the feed is its <c>launcher/</c> folder.</param>
    public VelopackGateway(Uri host, string channel)
    {
        _feed = new Uri(new Uri(host.AbsoluteUri.TrimEnd('/') + "/"), $"{channel}/{Manifests.LauncherManifest.KindValue}/");
        // A source that checks the feed only; each download gets one bound to its expected package.
        _manager = new UpdateManager(new ManifestCheckedWebSource(_feed, null!));
    }

    public bool IsInstalled => _manager.IsInstalled;

    public string CurrentVersion =>
        (IsInstalled ? _manager.CurrentVersion?.ToString() : null)
        ?? Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
        ?? "0.0.0";

    public Task<UpdateInfo?> CheckForUpdatesAsync(CancellationToken cancellationToken) => _manager.CheckForUpdatesAsync();

    public string LocalPackagePath(VelopackAsset asset) =>
        Path.Combine(Velopack.Locators.VelopackLocator.Current.PackagesDir ?? "", asset.FileName);

    public Task DownloadAsync(UpdateInfo update, ExpectedPackage expected, Action<int> progress, CancellationToken cancellationToken) =>
        new UpdateManager(new ManifestCheckedWebSource(_feed, expected)).DownloadUpdatesAsync(update, progress, cancellationToken);

    public VelopackAsset? PendingRestart => _manager.UpdatePendingRestart;

    public void ApplyAndRestart(VelopackAsset asset) => _manager.ApplyUpdatesAndRestart(asset);
}
