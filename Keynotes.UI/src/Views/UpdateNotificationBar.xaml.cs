/*
 * A window announcing an available update, with the download link on a second line when the update
 * gives one.
 */
using System.Windows;
using Keynotes.Core.Models;

namespace Keynotes.UI.Views;

/// <summary>Names the new version; Dismiss hands that version to onDismiss and closes.</summary>
public partial class UpdateNotificationBar : Window
{
    private readonly UpdateInfo _update;
    private readonly Action<string> _onDismiss;

    public UpdateNotificationBar(UpdateInfo update, Action<string> onDismiss)
    {
        InitializeComponent();
        _update = update;
        _onDismiss = onDismiss;
        // Example: version 1.1.0 with no link gives "Keynotes 1.1.0 is available.", and a link
        // adds a second line holding it.
        Message.Text = $"Keynotes {update.Version} is available." + (update.DownloadUrl is { } url ? $"\n{url}" : "");
    }

    private void OnDismiss(object sender, RoutedEventArgs e)
    {
        // The callback runs before the window closes and receives the announced version string.
        _onDismiss(_update.Version);
        Close();
    }
}
