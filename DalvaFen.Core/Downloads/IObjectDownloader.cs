using DalvaFen.Core.Client;
using DalvaFen.Core.Downloads;

namespace DalvaFen.Core.Downloads;

/// <summary>Downloads content objects into a target directory, with pause and an optional speed limit.</summary>
public interface IObjectDownloader : IDisposable
{
    /// <summary>Downloads the given objects into the target directory.</summary>
    Task DownloadAsync(IReadOnlyList<ObjectRequest> objects, string targetDirectory, IProgress<DownloadProgress>? progress, CancellationToken cancellationToken);

    void Pause();

    void Resume();

    bool IsPaused { get; }

    /// <summary>The speed limit in bytes per second, or <c>null</c> for unlimited.</summary>
    long? SpeedLimitBytesPerSecond { get; set; }
}
