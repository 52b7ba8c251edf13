using DalvaFen.Core.Shell;

namespace DalvaFen.Core.Manifests;

/// <summary>
/// Keeps the last accepted wire bytes of each manifest kind under the cache directory, and
/// verifies them again when it loads: a missing, torn or unverifiable copy reads as none.
/// </summary>
public sealed class ManifestCache(LauncherPaths paths, ManifestSignatureVerifier verifier, ILogger<ManifestCache> logger)
{
    public ManifestPair? Load(ManifestKind kind)
    {
        try
        {
            var (json, sig) = FilesOf(kind);
            if (!File.Exists(json) || !File.Exists(sig))
            {
                return null;
            }

            var pair = new ManifestPair(File.ReadAllBytes(json), File.ReadAllBytes(sig));
            if (verifier.Verify(pair.Json, pair.Signature))
            {
                return pair;
            }

            logger.LogWarning("The cached {Kind} manifest does not verify; it is ignored", kind);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(ex, "The cached {Kind} manifest could not be read", kind);
        }

        return null;
    }

    public void Store(ManifestKind kind, ManifestPair pair)
    {
        try
        {
            Directory.CreateDirectory(paths.CacheDirectory);
            var (json, sig) = FilesOf(kind);
            // The signature goes last: a crash between the two leaves a pair that no longer
            // verifies, which reads as no cache rather than as a wrong one.
            Replace(json, pair.Json);
            Replace(sig, pair.Signature);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(ex, "The {Kind} manifest could not be cached", kind);
        }
    }

    private (string Json, string Sig) FilesOf(ManifestKind kind)
    {
        var name = kind == ManifestKind.Client ? ClientManifest.KindValue : LauncherManifest.KindValue;
        return (Path.Combine(paths.CacheDirectory, name + ".manifest.json"), Path.Combine(paths.CacheDirectory, name + ".manifest.sig"));
    }

    private static void Replace(string path, byte[] bytes)
    {
        File.WriteAllBytes(path + ".tmp", bytes);
        File.Move(path + ".tmp", path, overwrite: true);
    }
}
