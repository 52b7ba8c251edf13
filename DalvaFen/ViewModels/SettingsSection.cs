namespace DalvaFen.ViewModels;

/// <summary>The sections of the settings window.</summary>
public enum SettingsSection
{
    Launcher,
    Downloads,
    Game,
}
