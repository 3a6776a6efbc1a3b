using System.Collections.ObjectModel;
using Keynotes.UI.Helpers;

namespace Keynotes.UI;

/// <summary>
/// The Duplicate Notes merge: per group the user keeps or drops each entry, and may remap a dropped
/// one to a kept id of the same group.
/// </summary>
public sealed class DuplicateMergeViewModel : ViewModelBase
{
    public DuplicateMergeViewModel()
    {
        OkCommand = new RelayCommand(_ => Close(true));
    }

    public RelayCommand OkCommand { get; }
    public ObservableCollection<DuplicateGroupVM> Groups { get; } = new();
}

/// <summary>Entries that share one text.</summary>
public sealed class DuplicateGroupVM
{
    public string Text { get; set; } = "";
    public string GroupKey { get; set; } = "";
    public List<DuplicateEntryVM> Entries { get; set; } = new();
}

public sealed class DuplicateEntryVM : ViewModelBase
{
    private bool _isKept;
    private string? _remapTargetId;

    public string Id { get; set; } = "";
    public int UsageCount { get; set; }
    public string GroupKey { get; set; } = "";
    public DuplicateGroupVM? Group { get; set; }

    /// <summary>
    /// Keeping an entry clears its remap; dropping it clears the remaps of others that pointed to it.
    /// </summary>
    public bool IsKept
    {
        get => _isKept;
        set
        {
            if (!SetField(ref _isKept, value)) return;
            if (value) RemapTargetId = null;
            foreach (var other in Group?.Entries ?? new())
            {
                if (!value && other.RemapTargetId == Id) other.RemapTargetId = null;
                other.OnPropertyChanged(nameof(RemapChoices));
            }
        }
    }

    /// <summary>A kept id of the same group that this dropped entry's references move to; null for the first kept one.</summary>
    public string? RemapTargetId
    {
        get => _remapTargetId;
        set => SetField(ref _remapTargetId, value != null && RemapChoices.Contains(value) ? value : null);
    }

    public IReadOnlyList<string> RemapChoices =>
        IsKept || Group == null ? Array.Empty<string>() : Group.Entries.Where(e => e.IsKept).Select(e => e.Id).ToList();
}
