/*
 * A dockable panel wrapping one KeynoteBrowserViewModel, which is created with the panel and used
 * as its DataContext. Each host callback property and method here passes straight through to that
 * view model, so setting a callback on the panel is the same as setting it on the view model. The
 * tree control's selection is copied into the view model's selected keynote id.
 */
using System.Windows;
using System.Windows.Controls;
using Keynotes.Core.Models;
using Keynotes.UI.ViewModels;

namespace Keynotes.UI.Views;

/// <summary>The dockable Keynote Browser; what it shows and hands on lives in its view model.</summary>
public partial class KeynoteBrowserPanel : UserControl
{
    public KeynoteBrowserPanel()
    {
        InitializeComponent();
        DataContext = ViewModel;
    }

    public KeynoteBrowserViewModel ViewModel { get; } = new();

    public Action? OnRefreshRequested { get => ViewModel.OnRefreshRequested; set => ViewModel.OnRefreshRequested = value; }
    public Action<string>? OnApplyRequested { get => ViewModel.OnApplyRequested; set => ViewModel.OnApplyRequested = value; }
    public Action<string?>? OnOpenManagerRequested { get => ViewModel.OnOpenManagerRequested; set => ViewModel.OnOpenManagerRequested = value; }
    public Action<string, string>? OnRenameRequested { get => ViewModel.OnRenameRequested; set => ViewModel.OnRenameRequested = value; }
    public Action<string>? OnPlaceUserKeynoteRequested { get => ViewModel.OnPlaceUserKeynoteRequested; set => ViewModel.OnPlaceUserKeynoteRequested = value; }

    public void LoadTree(KeynoteTree tree, string path) => ViewModel.LoadTree(tree);
    public void ClearTree() => ViewModel.ClearTree();
    public void NavigateToKeynote(string keynoteId) => ViewModel.NavigateToKeynote(keynoteId);
    public void UpdateSelectionData(string? summary) => ViewModel.UpdateSelectionData(summary);
    public void ShowSyncStatus(string message) => ViewModel.SyncStatus = message;

    private void OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // A selection that is not a keynote node leaves the previous id in place, unlike the
        // manager window, which clears it to null.
        if (e.NewValue is KeynoteNodeViewModel node) ViewModel.SelectedKeynoteId = node.Id;
    }
}
