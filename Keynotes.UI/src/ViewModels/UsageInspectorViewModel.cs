using System.Collections.ObjectModel;
using Keynotes.Core.Models;
using Keynotes.UI.Helpers;

namespace Keynotes.UI.ViewModels;

/// <summary>A keynote of the Usage Inspector's list, and whether the model uses it.</summary>
public sealed record UsageKeynoteItem(string Id, string Text, bool IsUsed);

/// <summary>An element that uses the inspected keynote; IsChosen marks it for Select and Zoom.</summary>
public sealed class UsageItem
{
    public UsageItem(UsageRecord record) => Record = record;
    public UsageRecord Record { get; }
    public bool IsChosen { get; set; }
}

/// <summary>
/// Lists keynotes with their use; choosing one asks for the elements that use it, and Select and
/// Zoom hand on the chosen elements' ids.
/// </summary>
public sealed class UsageInspectorViewModel : ViewModelBase
{
    private Action<IReadOnlyList<long>>? _selectInModel;
    private Action<IReadOnlyList<long>>? _zoomToElements;
    private Action<string>? _keynoteSelected;
    private UsageKeynoteItem? _selectedKeynote;
    private string? _currentKeynote;

    public UsageInspectorViewModel()
    {
        SelectCommand = new RelayCommand(_ => _selectInModel?.Invoke(ChosenIds()), _ => Usages.Any(u => u.IsChosen));
        ZoomCommand = new RelayCommand(_ => _zoomToElements?.Invoke(ChosenIds()), _ => Usages.Any(u => u.IsChosen));
    }

    public RelayCommand SelectCommand { get; }
    public RelayCommand ZoomCommand { get; }
    public IReadOnlyList<UsageKeynoteItem> Keynotes { get; private set; } = Array.Empty<UsageKeynoteItem>();
    public ObservableCollection<UsageItem> Usages { get; } = new();
    public string? CurrentKeynote { get => _currentKeynote; private set => SetField(ref _currentKeynote, value); }

    public UsageKeynoteItem? SelectedKeynote
    {
        get => _selectedKeynote;
        set
        {
            if (SetField(ref _selectedKeynote, value) && value != null)
                _keynoteSelected?.Invoke(value.Id);
        }
    }

    public void Initialize(Action<IReadOnlyList<long>> selectInModel, Action<IReadOnlyList<long>> zoomToElements, Action<string> keynoteSelected)
    {
        _selectInModel = selectInModel;
        _zoomToElements = zoomToElements;
        _keynoteSelected = keynoteSelected;
    }

    /// <summary>The file's keynotes, then the ids the model uses that the file lacks.</summary>
    public void PopulateKeynoteList(KeynoteTree tree, IReadOnlyList<string> usedIds)
    {
        var used = new HashSet<string>(usedIds);
        Keynotes = tree.AllEntries.Select(e => new UsageKeynoteItem(e.Id, e.Text, used.Contains(e.Id)))
            .Concat(usedIds.Where(id => !tree.Contains(id)).Select(id => new UsageKeynoteItem(id, "(not in the keynote file)", true)))
            .ToList();
        OnPropertyChanged(nameof(Keynotes));
    }

    public void LoadUsage(string keynoteId, string text, IReadOnlyList<UsageRecord> records)
    {
        CurrentKeynote = $"{keynoteId} {text}: {records.Count} element(s)";
        Usages.Clear();
        foreach (var record in records) Usages.Add(new UsageItem(record));
        RefreshCommands();
    }

    public void RefreshCommands()
    {
        SelectCommand.RaiseCanExecuteChanged();
        ZoomCommand.RaiseCanExecuteChanged();
    }

    private IReadOnlyList<long> ChosenIds() => Usages.Where(u => u.IsChosen).Select(u => u.Record.ElementId).ToList();
}
