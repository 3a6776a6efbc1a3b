/*
 * Compares the project's keynote tree with a keynote file whose path is the command parameter, and
 * keeps the merge service's decisions with a count for each action. CompareCommand can run only
 * once SetProjectData has supplied a tree and the parameter is a non-empty string. Each run
 * replaces all results. It then raises one change notification with an empty property name, so
 * bindings read every property again.
 */
using Keynotes.Core.Models;
using Keynotes.Core.Services;
using Keynotes.UI.Helpers;

namespace Keynotes.UI.ViewModels;

/// <summary>Counts how the project's keynotes stand against the office standard file.</summary>
public sealed class OfficeStandardViewModel : ViewModelBase
{
    private readonly KeynoteFileService _fileService;
    private readonly MergeService _mergeService;
    private KeynoteTree? _projectTree;

    public OfficeStandardViewModel(KeynoteFileService fileService, MergeService mergeService)
    {
        _fileService = fileService;
        _mergeService = mergeService;
        CompareCommand = new RelayCommand(p => Compare((string)p!), p => p is string s && s.Length > 0 && _projectTree != null);
    }

    public RelayCommand CompareCommand { get; }
    public IReadOnlyList<MergeDecision> Decisions { get; private set; } = Array.Empty<MergeDecision>();
    public int AddedCount { get; private set; }
    public int RemovedCount { get; private set; }
    public int ModifiedCount { get; private set; }
    public int UnchangedCount { get; private set; }

    public void SetProjectData(KeynoteTree tree, string path)
    {
        _projectTree = tree;
        // Raised here so that a bound Compare button re-checks and becomes enabled once a tree is
        // present.
        CompareCommand.RaiseCanExecuteChanged();
    }

    /// <summary>A missing or unreadable office file throws to the caller.</summary>
    private void Compare(string officeStandardPath)
    {
        // The project tree goes first and the loaded office file second, and the counts below are
        // taken from the actions returned for that order.
        Decisions = _mergeService.Compare(_projectTree!, _fileService.LoadTree(officeStandardPath));
        AddedCount = Decisions.Count(d => d.Action == MergeAction.Added);
        RemovedCount = Decisions.Count(d => d.Action == MergeAction.Removed);
        ModifiedCount = Decisions.Count(d => d.Action == MergeAction.Modified);
        UnchangedCount = Decisions.Count(d => d.Action == MergeAction.Unchanged);
        OnPropertyChanged(string.Empty);
    }
}
