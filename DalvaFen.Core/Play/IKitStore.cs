using DalvaFen.Core.Client;
using DalvaFen.Core.Downloads;
using DalvaFen.Core.Manifests;

namespace DalvaFen.Core.Play;

/// <summary>Keeps the local kit copies the game is started with.</summary>
public interface IKitStore
{
    /// <summary>The local directory of the given kit.</summary>
    string KitDirectory(string kitId);

    /// <summary>Makes sure the kit is present and intact, downloading what is missing, and returns its directory.</summary>
    Task<string> EnsureAsync(string kitId, FileGroup kit, IObjectDownloader downloader, IProgress<DownloadProgress> progress, CancellationToken cancellationToken);

    /// <summary>Checks the local kit copy against the manifest group.</summary>
    Task<KitCheckResult> QuickCheckAsync(string kitId, FileGroup kit, CancellationToken cancellationToken);

    /// <summary>Removes every kit except the current one.</summary>
    void DeleteOtherKits(string currentKitId);
}
