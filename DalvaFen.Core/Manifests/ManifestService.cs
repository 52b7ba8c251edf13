namespace DalvaFen.Core.Manifests;

/// <summary>
/// Fetches, accepts and caches the two signed manifests. The manifest in force is the newest
/// accepted one; a refused or unreachable manifest leaves the cached one in force.
/// </summary>
public sealed class ManifestService(IManifestSource source, ManifestAcceptor acceptor, ManifestCache cache, ILogger<ManifestService> logger)
{
    public ClientManifest? LoadCachedClient() => Cached(ManifestKind.Client, acceptor.AcceptClient);

    public LauncherManifest? LoadCachedLauncher() => Cached(ManifestKind.Launcher, acceptor.AcceptLauncher);

    public Task<ManifestRefresh<ClientManifest>> RefreshClientAsync(CancellationToken cancellationToken) =>
        RefreshAsync(ManifestKind.Client, acceptor.AcceptClient, m => m.Sequence, cancellationToken);

    public Task<ManifestRefresh<LauncherManifest>> RefreshLauncherAsync(CancellationToken cancellationToken) =>
        RefreshAsync(ManifestKind.Launcher, acceptor.AcceptLauncher, m => m.Sequence, cancellationToken);

    private delegate (T? Manifest, IReadOnlyList<ManifestViolation> Violations) Accept<T>(ManifestPair pair, string channel, long? acceptedSequence);

    private T? Cached<T>(ManifestKind kind, Accept<T> accept) where T : class =>
        cache.Load(kind) is { } pair ? accept(pair, source.Channel, null).Manifest : null;

    private async Task<ManifestRefresh<T>> RefreshAsync<T>(ManifestKind kind, Accept<T> accept, Func<T, long> sequenceOf, CancellationToken cancellationToken)
        where T : class
    {
        var cached = Cached(kind, accept);
        ManifestPair pair;
        try
        {
            pair = await source.FetchAsync(kind, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            logger.LogWarning("The {Kind} manifest could not be fetched: {Reason}", kind, ex.Message);
            return new ManifestRefresh<T>(cached, [], ex);
        }

        var (fetched, violations) = accept(pair, source.Channel, cached is null ? null : sequenceOf(cached));
        if (fetched is null)
        {
            return new ManifestRefresh<T>(cached, violations, null);
        }

        cache.Store(kind, pair);
        logger.LogInformation("Accepted the {Kind} manifest, sequence {Sequence}", kind, sequenceOf(fetched));
        return new ManifestRefresh<T>(fetched, [], null);
    }
}
