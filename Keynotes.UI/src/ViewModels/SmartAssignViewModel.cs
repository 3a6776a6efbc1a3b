/*
 * Offers every entry of a keynote tree to pick from, with a prompt giving the number of selected
 * elements. OK is enabled only while an id is chosen. Initialize keeps a preselected id only if
 * the tree contains it, so an id not in the tree leaves OK disabled.
 */
using Keynotes.Core.Models;
using Keynotes.UI.Helpers;

namespace Keynotes.UI.ViewModels;

/// <summary>Picks the one keynote that Smart Assign writes to every selected element.</summary>
public sealed class SmartAssignViewModel : ViewModelBase
{
    private string? _selectedKeynoteId;

    public SmartAssignViewModel()
    {
        OkCommand = new RelayCommand(_ => Close(true), _ => SelectedKeynoteId != null);
    }

    public RelayCommand OkCommand { get; }
    public IReadOnlyList<KeynoteEntry> Keynotes { get; private set; } = Array.Empty<KeynoteEntry>();
    public string Prompt { get; private set; } = "";

    public string? SelectedKeynoteId
    {
        get => _selectedKeynoteId;
        set
        {
            SetField(ref _selectedKeynoteId, value);
            // Raised on every set, even when the value is unchanged, so the OK button always
            // follows the selection.
            OkCommand.RaiseCanExecuteChanged();
        }
    }

    public void Initialize(KeynoteTree tree, int selectionCount, string? preselectedId)
    {
        Keynotes = tree.AllEntries;
        Prompt = $"Pick a keynote for {selectionCount} selected element(s).";
        SelectedKeynoteId = preselectedId != null && tree.Contains(preselectedId) ? preselectedId : null;
        OnPropertyChanged(nameof(Keynotes));
        OnPropertyChanged(nameof(Prompt));
    }
}
