/*
 * A yes/no modal window. The four-string constructor fills in its texts, and its buttons close it
 * with true for confirm or false for cancel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace DalvaFen.Views;

public partial class ConfirmDialog : Window
{
    public ConfirmDialog()
    {
        InitializeComponent();
    }

    public ConfirmDialog(string title, string message, string confirm, string cancel)
    {
        InitializeComponent();
        Title = title;
        TitleText.Text = Caps.Of(title);
        MessageText.Text = message;
        ConfirmButton.Content = Caps.Of(confirm);
        CancelButton.Content = Caps.Of(cancel);
        // Screen readers get the raw labels, while the visible text goes through Caps.Of.
        Avalonia.Automation.AutomationProperties.SetName(ConfirmButton, confirm);
        Avalonia.Automation.AutomationProperties.SetName(CancelButton, cancel);
        Opened += (_, _) => ConfirmButton.Focus(NavigationMethod.Tab);
    }

    /// <summary>
    /// The bool passed to Close becomes the result for whoever awaited this dialog.
    /// </summary>
    private void OnConfirm(object sender, RoutedEventArgs e) => Close(true);
    private void OnCancel(object sender, RoutedEventArgs e) => Close(false);
}
