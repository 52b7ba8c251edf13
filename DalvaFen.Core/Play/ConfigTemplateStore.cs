using DalvaFen.Core.Downloads;
using DalvaFen.Core.Manifests;
using DalvaFen.Core.Shell;

namespace DalvaFen.Core.Play;

/// <summary>Keeps the config group's one template object in the launcher's cache.</summary>
public sealed class ConfigTemplateStore(LauncherPaths paths, ILogger<ConfigTemplateStore> logger) : IConfigTemplateStore
{
    public async Task<string> GetTemplateAsync(FileGroup config, IObjectDownloader downloader, CancellationToken cancellationToken)
    {
        if (config.Files.Count != 1)
        {
            throw new ArgumentException("The config group must hold exactly one file.", nameof(config));
        }

        var file = config.Files[0];
        var directory = Path.Combine(paths.CacheDirectory, "templates");
        // The downloader keeps an object already on disk that hashes right, so this is a reuse
        // whenever the template did not change.
        await downloader.DownloadAsync([new ObjectRequest(file.Sha256, file.Size)], directory, null, cancellationToken)
            .ConfigureAwait(false);
        logger.LogDebug("Config template {Sha256} ready", file.Sha256);
        return Path.Combine(directory, file.Sha256);
    }
}
