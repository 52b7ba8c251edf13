/*
 * Shows a MainView in the window's Frame, replaces it with a new one whenever UiLanguage raises
 * Changed, and focuses its InitialFocus control once the window opens.
 */
using Avalonia.Controls;
using Avalonia.Input;
using System;

namespace DalvaFen.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();

        Frame.Child = new MainView();
        UiLanguage.Changed += OnLanguageChanged;
        // Unsubscribing on close stops later language changes from rebuilding views for a closed
        // window.
        Closed += (_, _) => UiLanguage.Changed -= OnLanguageChanged;
        Opened += (_, _) =>
            (Frame.Child as MainView)?.InitialFocus.Focus(
                NavigationMethod.Unspecified);
    }

    private void OnLanguageChanged(object? sender, EventArgs e) =>
        Frame.Child = new MainView();
}
