/*
 * Hosts the settings screen in a window whose title and view are rebuilt whenever the UI language
 * changes, and provides window-level services to the rest of the app. WindowServices keeps at most
 * one settings window open at a time. While that window is showing, folder pickers, confirmations
 * and launches use it as their owner instead of the main window. Opening a path tries the file,
 * then the directory, then its parent, and logs failures instead of throwing.
 */
using System;
using System.Threading.Tasks;
using DalvaFen.Resources;
using DalvaFen.ViewModels;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;

namespace DalvaFen.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
        Build();
        UiLanguage.Changed += OnLanguageChanged;
        // Detaching on close stops a closed window from being rebuilt by later language changes.
        Closed += (_, _) => UiLanguage.Changed -= OnLanguageChanged;
        // Once the window opens, put keyboard focus on the settings view's
        // initial control.
        Opened += (_, _) =>
            (Frame.Child as SettingsView)?.InitialFocus
                .Focus();
    }

    private void Build()
    {
        Title = Strings.SettingsHeader;
        AutomationProperties.SetName(this, Strings.SettingsHeader);
        Frame.Child = new SettingsView();
    }

    /// <summary>
    /// Calling Build again refreshes the title, automation name and view with the new language's
    /// strings.
    /// </summary>
    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        Build();
        // The view's controls are created anew; move focus back to the
        // language setting after a live language switch.
        Dispatcher.UIThread.Post(
            () => (Frame.Child as SettingsView)?.FocusLanguage());
    }
}

/// <summary>Window-scoped services: dialogs and file-dialog plumbing.</summary>
internal sealed class WindowServices : IWindowServices
{
    private readonly Window _window;
    private readonly ILogger<WindowServices> _logger;
    private SettingsWindow? _settings;

    public WindowServices(Window window, ILogger<WindowServices> logger)
    {
        _window = window;
        _logger = logger;
    }

    // When the settings window is open, dialogs belong to it, otherwise
    // they would appear centered over the launcher behind it.
    private Window Owner => _settings ?? _window;

    public async Task ShowSettingsAsync(MainViewModel viewModel)
    {
        // A second request while settings is open brings the existing window forward instead of
        // opening another.
        if (_settings is not null)
        {
            _settings.Activate();
            return;
        }

        _settings = new SettingsWindow { DataContext = viewModel };
        try
        {
            // The await finishes only when the window closes. The finally block clears _settings
            // even if showing throws, so Owner falls back to the main window and a later call can
            // open settings again.
            await _settings.ShowDialog(_window);
        }
        finally
        {
            _settings = null;
        }
    }

    public async Task<string?> PickFolderAsync(string title)
    {
        var folders = await Owner.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false
        });
        // Only the first folder is used. The result is null on cancel, or when the folder has no
        // local path.
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }

    public async Task<bool> ConfirmAsync(
        string title, string message, string confirm, string cancel) =>
        await new ConfirmDialog(title, message, confirm, cancel)
            .ShowDialog<bool?>(Owner) == true;

    public async Task OpenAsync(string path)
    {
        try
        {
            if (System.IO.File.Exists(path))
            {
                await Owner.Launcher.LaunchFileInfoAsync(new System.IO.FileInfo(path));
                return;
            }

            // A missing file such as "out/report.txt" falls back to opening "out", provided that
            // directory exists.
            var directory = System.IO.Directory.Exists(path)
                ? path
                : System.IO.Path.GetDirectoryName(path);
            if (directory is not null && System.IO.Directory.Exists(directory))
            {
                await Owner.Launcher.LaunchDirectoryInfoAsync(new System.IO.DirectoryInfo(directory));
                return;
            }

            _logger.LogInformation("Nothing to open at {Path}", path);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not open {Path}", path);
        }
    }
}
