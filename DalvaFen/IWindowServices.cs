using DalvaFen.ViewModels;

namespace DalvaFen;

/// <summary>What the view model asks of the window: settings, the folder picker, a confirmation, opening a path.</summary>
public interface IWindowServices
{
    Task ShowSettingsAsync(MainViewModel viewModel);

    /// <summary>The chosen folder, or null when the picker was cancelled.</summary>
    Task<string?> PickFolderAsync(string title);

    Task<bool> ConfirmAsync(string title, string message, string confirm, string cancel);

    /// <summary>Opens a file, or the folder that holds it.</summary>
    Task OpenAsync(string path);
}
