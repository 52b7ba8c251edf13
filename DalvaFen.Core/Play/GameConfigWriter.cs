using DalvaFen.Core.Downloads;

namespace DalvaFen.Core.Play;

/// <summary>
/// Points the game's config at the realm's portal: the config starts from the template when the
/// game has none yet, and its <c>SET realmlist</c> line is replaced or appended.
/// </summary>
public sealed class GameConfigWriter(ILogger<GameConfigWriter> logger) : IGameConfigWriter
{
    private const string PortalKey = "SET realmlist ";

    public GameConfigChange EnsurePortal(string gameFolder, string configName, string templatePath, string portal)
    {
        var config = PlayFiles.ResolveUnder(gameFolder, configName);
        var expected = $"{PortalKey}\"{portal}\"";
        try
        {
            var existed = File.Exists(config);
            var source = existed ? config : templatePath;
            if (!File.Exists(source))
            {
                return GameConfigChange.Unchanged;
            }

            var lines = File.ReadAllLines(source).ToList();
            var index = lines.FindIndex(l => l.TrimStart().StartsWith(PortalKey, StringComparison.OrdinalIgnoreCase));
            GameConfigChange change;
            if (index < 0)
            {
                lines.Add(expected);
                change = GameConfigChange.Created;
            }
            else if (lines[index].Trim() != expected)
            {
                lines[index] = expected;
                change = GameConfigChange.Updated;
            }
            else if (existed)
            {
                return GameConfigChange.Unchanged;
            }
            else
            {
                change = GameConfigChange.Created;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(config)!);
            File.WriteAllLines(config + ".tmp", lines);
            File.Move(config + ".tmp", config, overwrite: true);
            logger.LogInformation("Game config {Config}: portal {Portal} ({Change})", config, portal, change);
            return change;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw FailureClassifier.FileError(ex, config);
        }
    }
}
