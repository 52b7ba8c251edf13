using DalvaFen.Core.Manifests;
using DalvaFen.Core.Downloads;

namespace DalvaFen.Core.Play;

/// <summary>
/// Obtains the template bytes for the configured configuration group.
/// </summary>
public interface IConfigTemplateStore
{
    /// <summary>Downloads (or reuses) the single template object and returns its local path.</summary>
    Task<string> GetTemplateAsync(FileGroup config, IObjectDownloader downloader, CancellationToken cancellationToken);
}
