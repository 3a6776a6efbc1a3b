/*
 * Re-checks Select and Zoom whenever an element's chosen state changes, since UsageItem raises no
 * change notification for IsChosen.
 */
using System.Windows;
using Keynotes.UI.ViewModels;

namespace Keynotes.UI.Views;

public partial class UsageInspectorWindow : Window
{
    public UsageInspectorWindow()
    {
        InitializeComponent();
    }

    private void OnChosen(object sender, RoutedEventArgs e) => (DataContext as UsageInspectorViewModel)?.RefreshCommands();
}
