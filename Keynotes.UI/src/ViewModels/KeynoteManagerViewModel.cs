using System.Collections.ObjectModel;
using Keynotes.Core.Interfaces;
using Keynotes.Core.Models;
using Keynotes.Core.Services;
using Keynotes.UI.App;
using Keynotes.UI.Helpers;

namespace Keynotes.UI.ViewModels;

/// <summary>
/// The Keynote Manager: browse, add, edit, delete and move keynotes of one file, then save them
/// with their revision history. As a picker it also returns the keynote the user confirms.
/// </summary>
public sealed class KeynoteManagerViewModel : ViewModelBase
{
    private readonly KeynoteFileService _fileService;
    private readonly IKeynoteRepository _repository;
    private readonly IBackupService _backupService;
    /// <summary>
    /// Pending changes in the order made; HasUnsavedChanges is just a non-empty check. Load and
    /// Save both clear it, and Load drops it without writing.
    /// </summary>
    private readonly List<(string Id, string ChangeType, string? Old, string? New)> _changes = new();
    /// <summary>
    /// An id can appear here more than once if it is deleted, re-added and deleted again; Save
    /// passes a distinct copy to Saved.
    /// </summary>
    private readonly List<string> _deletedIds = new();
    private List<KeynoteEntry> _entries = new();
    private string? _selectedKeynoteId;
    private string _editText = "";
    private string _newKeynoteId = "";
    private string _newKeynoteText = "";
    private string? _statusMessage;

    public KeynoteManagerViewModel(KeynoteFileService fileService, IKeynoteRepository repository, IBackupService backupService)
    {
        _fileService = fileService;
        _repository = repository;
        _backupService = backupService;
        // Runs only with a non-empty string path as the parameter.
        LoadCommand = new RelayCommand(p => Load((string)p!), p => p is string s && s.Length > 0);
        SaveCommand = new RelayCommand(_ => Save(), _ => HasUnsavedChanges);
        // Has no CanExecute: AddEntry itself turns away a blank or taken id. The new keynote goes
        // under the selected one, or to the top when nothing is selected.
        AddCommand = new RelayCommand(_ => AddEntry(NewKeynoteId, SelectedKeynoteId, NewKeynoteText));
        EditCommand = new RelayCommand(_ => UpdateEntry(SelectedKeynoteId!, EditText), _ => SelectedKeynoteId != null);
        DeleteCommand = new RelayCommand(_ => DeleteEntry(SelectedKeynoteId!), _ => SelectedKeynoteId != null);
        ConfirmPickCommand = new RelayCommand(_ => ConfirmPick(), _ => IsPickerMode && SelectedKeynoteId != null);
    }

    /// <summary>Raised after a save with the saved tree and the ids it deleted.</summary>
    public event Action<KeynoteTree, IReadOnlyList<string>>? Saved;

    public RelayCommand LoadCommand { get; }
    public RelayCommand SaveCommand { get; }
    public RelayCommand AddCommand { get; }
    public RelayCommand EditCommand { get; }
    public RelayCommand DeleteCommand { get; }
    public RelayCommand ConfirmPickCommand { get; }

    public string? FilePath { get; private set; }
    public ObservableCollection<KeynoteNodeViewModel> Roots { get; } = new();
    /// <summary>
    /// Builds a new KeynoteTree from _entries on every read, so each use sees the current entries.
    /// </summary>
    public KeynoteTree Tree => new(_entries);
    public bool HasUnsavedChanges => _changes.Count > 0;
    public bool IsPickerMode { get; private set; }
    public string? PromptLabel { get; private set; }
    public string? PickedKeynoteId { get; private set; }

    public string? SelectedKeynoteId
    {
        get => _selectedKeynoteId;
        set
        {
            // Re-selecting the same id returns here and keeps any text typed into EditText.
            if (!SetField(ref _selectedKeynoteId, value)) return;
            // A new selection replaces EditText with the stored text, so unapplied edits are lost;
            // an unknown id gives "".
            EditText = value == null ? "" : Tree.GetById(value)?.Text ?? "";
            RefreshCommands();
        }
    }

    public string EditText { get => _editText; set => SetField(ref _editText, value); }
    public string NewKeynoteId { get => _newKeynoteId; set => SetField(ref _newKeynoteId, value); }
    public string NewKeynoteText { get => _newKeynoteText; set => SetField(ref _newKeynoteText, value); }
    public string? StatusMessage { get => _statusMessage; private set => SetField(ref _statusMessage, value); }

    /// <summary>Makes the manager a picker: confirming a keynote sets PickedKeynoteId and closes with true.</summary>
    public void EnablePickerMode(string promptLabel)
    {
        IsPickerMode = true;
        PromptLabel = promptLabel;
        OnPropertyChanged(nameof(IsPickerMode));
        OnPropertyChanged(nameof(PromptLabel));
    }

    public void Load(string path)
    {
        FilePath = path;
        _entries = _fileService.LoadTree(path).AllEntries.ToList();
        _changes.Clear();
        _deletedIds.Clear();
        Rebuild();
        StatusMessage = $"{_entries.Count} keynote(s) loaded.";
    }

    /// <summary>Adds a keynote under parentId (null for a top group); false when the id is blank or taken.</summary>
    public bool AddEntry(string id, string? parentId, string text)
    {
        // Only the id is trimmed. parentId is not checked against existing entries.
        id = id.Trim();
        if (id.Length == 0 || Tree.Contains(id))
        {
            StatusMessage = id.Length == 0 ? "Enter a keynote id." : $"Keynote '{id}' already exists.";
            return false;
        }
        _entries.Add(new KeynoteEntry(id, parentId, text));
        // A re-added id is no longer reported as deleted to Saved. Its earlier "Deleted" change
        // stays queued, so both revisions are recorded.
        _deletedIds.Remove(id);
        Change(id, "Added", null, text);
        return true;
    }

    public bool UpdateEntry(string id, string text)
    {
        var index = _entries.FindIndex(e => e.Id == id);
        // An unknown id or unchanged text records nothing and returns false.
        if (index < 0 || _entries[index].Text == text) return false;
        var old = _entries[index];
        _entries[index] = old with { Text = text };
        Change(id, "Edited", old.Text, text);
        return true;
    }

    /// <summary>Deletes the keynote and everything under it.</summary>
    public bool DeleteEntry(string id)
    {
        // Built once here so each IsDescendant call shares one lookup.
        var index = Index();
        var removed = _entries.Where(e => e.Id == id || IsDescendant(e.Id, id, index)).ToList();
        if (removed.Count == 0) return false;
        // Except is a set operation, so identical entries left in the list are also collapsed to
        // one.
        _entries = _entries.Except(removed).ToList();
        foreach (var entry in removed)
        {
            _deletedIds.Add(entry.Id);
            // Added directly rather than through Change, so the tree is rebuilt once for the whole
            // subtree.
            _changes.Add((entry.Id, "Deleted", entry.Text, null));
        }
        // The selection is cleared when it was among the removed entries, which also empties
        // EditText.
        if (SelectedKeynoteId != null && removed.Any(e => e.Id == SelectedKeynoteId)) SelectedKeynoteId = null;
        Changed();
        return true;
    }

    /// <summary>
    /// Moves an entry beside (Before, After) or into (Inside) the target. BounceBack when it is
    /// dropped on itself or its own descendant; NoOp when nothing would change.
    /// </summary>
    public DragDropResult Move(string draggedId, string targetId, DropPosition position)
    {
        var dragged = Tree.GetById(draggedId);
        var target = Tree.GetById(targetId);
        // IsDescendant(targetId, draggedId) is true when the target lies under the dragged entry,
        // which would make a cycle.
        if (dragged == null || target == null || draggedId == targetId || IsDescendant(targetId, draggedId, Index()))
            return DragDropResult.BounceBack;

        // The dragged entry is taken out first, so targetIndex and the insert point refer to the
        // list without it.
        var list = _entries.Where(e => e.Id != draggedId).ToList();
        var targetIndex = list.FindIndex(e => e.Id == targetId);
        var moved = dragged with { ParentId = position == DropPosition.Inside ? targetId : target.ParentId };
        // Inside puts it after the last entry that is the target or one of its direct children.
        // Example: [A, A1, A2, B] dropped inside A gives [A, A1, A2, X, B].
        var insertAt = position switch
        {
            DropPosition.Before => targetIndex,
            DropPosition.After => targetIndex + 1,
            _ => list.FindLastIndex(e => e.Id == targetId || e.ParentId == targetId) + 1,
        };
        list.Insert(insertAt, moved);
        // NoOp only when the parent is the same and that parent's children keep their order; moves
        // that change nothing else are still reported.
        IEnumerable<string> Siblings(List<KeynoteEntry> entries) =>
            entries.Where(e => e.ParentId == dragged.ParentId).Select(e => e.Id);
        if (moved.ParentId == dragged.ParentId && Siblings(list).SequenceEqual(Siblings(_entries)))
            return DragDropResult.NoOp;

        _entries = list;
        // For a move, the old and new values recorded are parent ids, not text.
        Change(draggedId, "Moved", dragged.ParentId, moved.ParentId);
        return DragDropResult.Accepted;
    }

    /// <summary>
    /// Writes the file (with a backup first when AutoBackupBeforeEdit is set), then records each
    /// change in the revision history and upserts its metadata.
    /// </summary>
    public void Save()
    {
        // With no file loaded or nothing pending, nothing is written or recorded.
        if (FilePath == null || !HasUnsavedChanges) return;
        // A backup needs an existing file; the first save of a new path has none.
        if (AutoBackup() && File.Exists(FilePath))
            _backupService.CreateBackup(FilePath);
        var tree = Tree;
        // backup is false because the backup, if any, was made just above according to the
        // setting.
        _fileService.SaveTree(tree, FilePath, backup: false);

        // Copies are taken so RecordAsync and Saved see this save's changes after the lists are
        // cleared.
        var changes = _changes.ToList();
        var deleted = _deletedIds.Distinct().ToList();
        // Run off the UI context so the awaits inside can finish while this thread blocks. If it
        // throws, the file is already written and the pending changes are kept.
        Task.Run(() => RecordAsync(changes)).GetAwaiter().GetResult();
        _changes.Clear();
        _deletedIds.Clear();
        RefreshCommands();
        StatusMessage = $"Saved {changes.Count} change(s).";
        Saved?.Invoke(tree, deleted);
    }

    private async Task RecordAsync(IEnumerable<(string Id, string ChangeType, string? Old, string? New)> changes)
    {
        var user = Environment.UserName;
        foreach (var change in changes)
        {
            // CreatedBy is set only when no metadata exists yet.
            var metadata = await _repository.GetAsync(change.Id) ?? new KeynoteMetadata { KeynoteId = change.Id, CreatedBy = user };
            // Any change other than a deletion marks the keynote Active again, including a re-add.
            metadata.StandardStatus = change.ChangeType == "Deleted" ? "Deleted" : "Active";
            metadata.ModifiedBy = user;
            metadata.ModifiedDate = DateTime.UtcNow;
            await _repository.UpsertAsync(metadata);
            await _repository.RecordRevisionAsync(change.Id, change.ChangeType, change.Old, change.New, user);
        }
    }

    private void ConfirmPick()
    {
        PickedKeynoteId = SelectedKeynoteId;
        Close(true);
    }

    /// <summary>
    /// With no settings provider registered, a backup is always made.
    /// </summary>
    private static bool AutoBackup() =>
        !ServiceLocator.IsRegistered<ISettingsProvider>() || ServiceLocator.Resolve<ISettingsProvider>().Load().AutoBackupBeforeEdit;

    /// <summary>
    /// For duplicate ids, the first entry wins.
    /// </summary>
    private Dictionary<string, KeynoteEntry> Index() =>
        _entries.GroupBy(e => e.Id).ToDictionary(g => g.Key, g => g.First());

    /// <summary>
    /// True when ancestorId appears anywhere on id's parent chain; an id is not its own descendant.
    /// Example: C→B→A gives IsDescendant(C, A) true.
    /// </summary>
    private static bool IsDescendant(string id, string ancestorId, Dictionary<string, KeynoteEntry> index)
    {
        var seen = new HashSet<string>();
        // seen stops the walk if the parent chain loops; a missing parent ends it.
        for (var entry = index.GetValueOrDefault(id); entry?.ParentId != null && seen.Add(entry.Id);
             entry = index.GetValueOrDefault(entry.ParentId))
            if (entry.ParentId == ancestorId) return true;
        return false;
    }

    private void Change(string id, string changeType, string? oldValue, string? newValue)
    {
        _changes.Add((id, changeType, oldValue, newValue));
        Changed();
    }

    private void Changed()
    {
        Rebuild();
        RefreshCommands();
        OnPropertyChanged(nameof(HasUnsavedChanges));
    }

    private void Rebuild()
    {
        Roots.Clear();
        foreach (var node in KeynoteNodeViewModel.Build(_entries)) Roots.Add(node);
        // Tree is computed, so its change must be raised by hand for bindings to re-read it.
        OnPropertyChanged(nameof(Tree));
    }

    private void RefreshCommands()
    {
        SaveCommand.RaiseCanExecuteChanged();
        EditCommand.RaiseCanExecuteChanged();
        DeleteCommand.RaiseCanExecuteChanged();
        ConfirmPickCommand.RaiseCanExecuteChanged();
    }
}
