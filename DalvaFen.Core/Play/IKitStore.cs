using DalvaFen.Core.Client;
using DalvaFen.Core.Downloads;
using DalvaFen.Core.Manifests;

namespace DalvaFen.Core.Play;

/// <summary>Readiness of the local kit copy, expressed in the play layer's terms.</summary>
/// <remarks>
/// This is what the guarded launch sequence branches on, so a vanished local directory is a
/// distinct observation from a hash mismatch.
/// </remarks>
public enum KitStatus
{
    /// <summary>Every owned file matches its recorded hash and size.</summary>
    Ready,
    /// <summary>No completed receipt under this kit id: ensure-time hashing must be performed.</summary>
    NotInstalled,
    /// <summary>Receipt present but a file mismatched: rebuild before start.</summary>
    Changed,
    /// <summary>The local directory is gone while the root client receipt points at it.</summary>
    Vanished,
}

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
