using DalvaFen.Core.Manifests;

namespace DalvaFen.Core.Play;

/// <summary>What ensuring the portal line in the game's properties file changed.</summary>
public enum GameConfigChange
{
    /// <summary>No properties file, or the expected portal line was already present.</summary>
    Unchanged,
    /// <summary>An existing properties line was replaced.</summary>
    Updated,
    /// <summary>The expected portal line was absent and was appended.</summary>
    Created,
}

/// <summary>Makes sure the game's configuration points at the expected portal.</summary>
public interface IGameConfigWriter
{
    /// <summary>
    /// Unchanged covers both a missing properties file and a line that was already present, so it
    /// does not prove the file exists.
    /// </summary>
    GameConfigChange EnsurePortal(string gameFolder, string configName, string templatePath, string portal);
}
