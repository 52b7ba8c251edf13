namespace DalvaFen.Core.Shell;

/// <summary>
/// Where the launcher keeps its own data: one data root holding the manifest cache, the logs,
/// the settings file and the kits.
/// </summary>
public sealed class LauncherPaths
{
    /// <summary>The launcher's own folder inside a game folder.</summary>
    public const string GameMetaFolderName = "GardelinMeta";

    public LauncherPaths(string dataRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);
        DataRoot = Path.GetFullPath(dataRoot);
    }

    public string DataRoot { get; }

    public string CacheDirectory => Path.Combine(DataRoot, "cache");

    public string LogsDirectory => Path.Combine(DataRoot, "logs");

    public string SettingsFile => Path.Combine(DataRoot, "settings.json");

    public string KitRoot => Path.Combine(DataRoot, "kits");

    public string KitDirectory(string kitId) => Path.Combine(KitRoot, kitId);

    /// <summary>The launcher's folder inside <paramref name="gameFolder"/>: the stage, the receipt and the folder lock.</summary>
    public static string GameMetaDirectory(string gameFolder) => Path.Combine(gameFolder, GameMetaFolderName);
}
