using DalvaFen.Core.Client;
using DalvaFen.Core.Downloads;

namespace DalvaFen.Core.Downloads;

/// <summary>Classifies a download failure by the user's next action.</summary>
public enum FailureKind
{
    /// <summary>
    /// Space is the zero value, so a failure kind left unset reads as a space failure.
    /// </summary>
    Space,
    Integrity,
    Network,
    Files,
    /// <summary>
    /// The fallback when a failure fits none of the kinds above.
    /// </summary>
    Unknown,
}

/// <summary>Downloads content objects into a target directory, with pause and an optional speed limit.</summary>
public interface IObjectDownloader
{
    /// <summary>Downloads the given objects into the target directory.</summary>
    Task DownloadAsync(IReadOnlyList<ObjectRequest> objects, string targetDirectory, IProgress<DownloadProgress> progress, CancellationToken cancellationToken);

    void Pause();

    void Resume();

    bool IsPaused { get; }

    /// <summary>The speed limit in bytes per second, or <c>null</c> for unlimited.</summary>
    long? SpeedLimitBytesPerSecond { get; set; }
}
