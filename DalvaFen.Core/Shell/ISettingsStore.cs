namespace DalvaFen.Core.Shell;

/// <summary>
/// Loads and saves user preferences. Kept separate from the rest of the launcher
/// state so that the primary instance is the only writer.
/// </summary>
public interface ISettingsStore
{
    LauncherSettings Load();

    /// <summary>
    /// Only the primary saves; copies that hand off exit first.
    /// </summary>
    Task SaveAsync(LauncherSettings settings, CancellationToken cancellationToken);
}
