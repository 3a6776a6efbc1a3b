using Keynotes.Core.Interfaces;
using Keynotes.Core.Models;
using Keynotes.UI.Helpers;

namespace Keynotes.UI.ViewModels;

/// <summary>
/// Drafts a new keynote with the AI service from a description and the model context; the user
/// edits the draft, picks its parent group and id, and confirms.
/// </summary>
public sealed class AIGenerateKeynoteViewModel : ViewModelBase
{
    private readonly IAIService _aiService;
    private readonly KeynoteTree _tree;
    private string _description;
    private string _draftText = "";
    private string? _selectedParentId;
    private string _keynoteId = "";
    private string? _statusMessage;
    private bool _isBusy;

    public AIGenerateKeynoteViewModel(IAIService aiService, KeynoteTree tree, string descriptionSummary, string contextBlock)
    {
        _aiService = aiService;
        _tree = tree;
        _description = descriptionSummary;
        ContextBlock = contextBlock;
        // Parent groups are the top-level entries plus every entry that has children.
        var parents = new HashSet<string?>(tree.AllEntries.Select(e => e.ParentId));
        ParentGroups = tree.AllEntries.Where(e => e.ParentId == null || parents.Contains(e.Id)).ToList();
        // Disabled while busy so two drafts never run at once; DraftAsync catches its own errors.
        DraftCommand = new RelayCommand(async _ => await DraftAsync(), _ => !IsBusy);
        ConfirmCommand = new RelayCommand(_ => Confirm());
    }

    public RelayCommand DraftCommand { get; }
    public RelayCommand ConfirmCommand { get; }
    public string ContextBlock { get; }
    public IReadOnlyList<KeynoteEntry> ParentGroups { get; }
    public string? ConfirmedText { get; private set; }
    public string? ConfirmedParentId { get; private set; }
    public string? ConfirmedId { get; private set; }

    public string Description { get => _description; set => SetField(ref _description, value); }
    public string DraftText { get => _draftText; set => SetField(ref _draftText, value); }
    public string KeynoteId { get => _keynoteId; set => SetField(ref _keynoteId, value); }
    public string? StatusMessage { get => _statusMessage; private set => SetField(ref _statusMessage, value); }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            SetField(ref _isBusy, value);
            // Re-queries the draft command so it follows IsBusy.
            DraftCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>Choosing a parent proposes the first free id under it.</summary>
    public string? SelectedParentId
    {
        get => _selectedParentId;
        set
        {
            // Only a real change proposes an id; clearing the parent keeps the current id.
            if (SetField(ref _selectedParentId, value) && value != null)
                KeynoteId = ProposeId(value);
        }
    }

    public async Task DraftAsync()
    {
        if (string.IsNullOrWhiteSpace(Description))
        {
            StatusMessage = "Enter a description first.";
            return;
        }
        IsBusy = true;
        StatusMessage = "Drafting...";
        try
        {
            // No cancellation token is passed, so a draft runs until it finishes or the HTTP
            // timeout ends it.
            DraftText = await _aiService.DraftKeynoteAsync(Description, ContextBlock);
            StatusMessage = "Draft ready. Edit it if needed.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"AI draft failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>The parent's id with the first two-digit suffix not in the file, e.g. 03.01.</summary>
    public string ProposeId(string parentId)
    {
        // Gaps are filled first: with only 03.02 present, parent 03 gives 03.01. D2 is a minimum
        // width, so past 99 the id becomes 03.100.
        var n = 1;
        while (_tree.Contains($"{parentId}.{n:D2}")) n++;
        return $"{parentId}.{n:D2}";
    }

    private void Confirm()
    {
        // The trimmed id is the one checked for clashes and stored.
        var id = KeynoteId.Trim();
        if (string.IsNullOrWhiteSpace(DraftText) || SelectedParentId == null || id.Length == 0)
            StatusMessage = "A draft, a parent group and an id are needed.";
        else if (_tree.Contains(id))
            StatusMessage = $"Keynote '{id}' already exists.";
        else
        {
            // The Confirmed values are set before closing so the caller can read them afterwards.
            ConfirmedText = DraftText.Trim();
            ConfirmedParentId = SelectedParentId;
            ConfirmedId = id;
            Close(true);
        }
    }
}
