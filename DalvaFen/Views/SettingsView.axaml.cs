/*
 * Settings panel whose two close buttons shut the hosting window; it also names the first control
 * to focus and can focus the checked language option.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;

namespace DalvaFen.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
        CloseButton.Click += (_, _) => (TopLevel.GetTopLevel(this) as Window)?.Close();
        DoneButton.Click += (_, _) => (TopLevel.GetTopLevel(this) as Window)?.Close();
    }

    public Control? InitialFocus => LauncherSectionButton;

    /// <summary>
    /// Only an explicit true picks Russian; an unchecked or null state focuses English.
    /// </summary>
    public void FocusLanguage() => (RussianButton.IsChecked == true ? RussianButton : EnglishButton).Focus(
        NavigationMethod.Tab);
}
