using System.Collections.ObjectModel;
using Keynotes.Core.Models;
using Keynotes.UI.Helpers;

namespace Keynotes.UI.ViewModels;

/// <summary>
/// What the dockable Keynote Browser shows, and which keynote each of its callbacks hands on.
/// </summary>
public sealed class KeynoteBrowserViewModel : ViewModelBase
{
    private KeynoteTree _tree = new(Array.Empty<KeynoteEntry>());
    private string? _selectedKeynoteId;
    private string _renameText = "";
    private string? _selectionSummary;
    private string? _syncStatus;

    public KeynoteBrowserViewModel()
    {
        RefreshCommand = new RelayCommand(_ => OnRefreshRequested?.Invoke());
        // The null-forgiving id holds because Execute rechecks CanExecute, which needs a
        // selection.
        ApplyCommand = new RelayCommand(_ => OnApplyRequested?.Invoke(SelectedKeynoteId!), _ => SelectedKeynoteId != null);
        // The manager can open with no keynote selected.
        OpenManagerCommand = new RelayCommand(_ => OnOpenManagerRequested?.Invoke(SelectedKeynoteId));
        // Enabled only when the trimmed text is not blank and differs from the keynote's current
        // text.
        RenameCommand = new RelayCommand(_ => OnRenameRequested?.Invoke(SelectedKeynoteId!, RenameText.Trim()),
            _ => SelectedKeynoteId != null && !string.IsNullOrWhiteSpace(RenameText) && RenameText.Trim() != SelectedText);
        PlaceUserKeynoteCommand = new RelayCommand(_ => OnPlaceUserKeynoteRequested?.Invoke(SelectedKeynoteId!), _ => SelectedKeynoteId != null);
    }

    /// <summary>
    /// Set by the panel's host; while unset, the matching command does nothing.
    /// </summary>
    public Action? OnRefreshRequested { get; set; }
    public Action<string>? OnApplyRequested { get; set; }
    public Action<string?>? OnOpenManagerRequested { get; set; }
    public Action<string, string>? OnRenameRequested { get; set; }
    public Action<string>? OnPlaceUserKeynoteRequested { get; set; }

    public RelayCommand RefreshCommand { get; }
    public RelayCommand ApplyCommand { get; }
    public RelayCommand OpenManagerCommand { get; }
    public RelayCommand RenameCommand { get; }
    public RelayCommand PlaceUserKeynoteCommand { get; }

    public ObservableCollection<KeynoteNodeViewModel> Roots { get; } = new();
    /// <summary>
    /// Null when nothing is selected or the id is not in the tree.
    /// </summary>
    public string? SelectedText => SelectedKeynoteId == null ? null : _tree.GetById(SelectedKeynoteId)?.Text;
    public string? SelectionSummary { get => _selectionSummary; private set => SetField(ref _selectionSummary, value); }
    public string? SyncStatus { get => _syncStatus; set => SetField(ref _syncStatus, value); }

    public string RenameText
    {
        get => _renameText;
        set
        {
            SetField(ref _renameText, value);
            RenameCommand.RaiseCanExecuteChanged();
        }
    }

    public string? SelectedKeynoteId
    {
        get => _selectedKeynoteId;
        set
        {
            // Nothing below runs unless the id actually changed.
            if (!SetField(ref _selectedKeynoteId, value)) return;
            OnPropertyChanged(nameof(SelectedText));
            // Each new selection resets the rename box to that keynote's text, or to "" when none
            // is selected.
            RenameText = SelectedText ?? "";
            ApplyCommand.RaiseCanExecuteChanged();
            PlaceUserKeynoteCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>Shows the tree; the selection stays when its keynote is still in the file.</summary>
    public void LoadTree(KeynoteTree tree)
    {
        _tree = tree;
        Roots.Clear();
        foreach (var node in KeynoteNodeViewModel.Build(tree.AllEntries)) Roots.Add(node);
        // The field is nulled first so the setter sees a change and refreshes the text, rename box
        // and commands even when the same id stays selected.
        var keep = SelectedKeynoteId != null && tree.Contains(SelectedKeynoteId) ? SelectedKeynoteId : null;
        _selectedKeynoteId = null;
        SelectedKeynoteId = keep;
    }

    /// <summary>
    /// The selection clears, since the empty tree contains nothing.
    /// </summary>
    public void ClearTree() => LoadTree(new KeynoteTree(Array.Empty<KeynoteEntry>()));

    /// <summary>Selects the keynote when it is in the tree; returns whether it is.</summary>
    public bool NavigateToKeynote(string keynoteId)
    {
        // The selection is left as it is when the id is not in the tree.
        if (!_tree.Contains(keynoteId)) return false;
        SelectedKeynoteId = keynoteId;
        return true;
    }

    public void UpdateSelectionData(string? summary) => SelectionSummary = summary;
}
