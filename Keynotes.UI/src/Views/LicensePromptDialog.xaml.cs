/*
 * Shows a given status text. Setting DialogResult to true in the handler closes the dialog, so the
 * caller reads OpenSettingsRequested after ShowDialog returns.
 */
using System.Windows;

namespace Keynotes.UI.Views;

/// <summary>Shows the licence status; Open Settings sets OpenSettingsRequested.</summary>
public partial class LicensePromptDialog : Window
{
    public LicensePromptDialog(string statusText)
    {
        InitializeComponent();
        Status.Text = statusText;
    }

    public bool OpenSettingsRequested { get; private set; }

    private void OnOpenSettings(object sender, RoutedEventArgs e)
    {
        OpenSettingsRequested = true;
        DialogResult = true;
    }
}
