/*
 * Holds a QA report's issues for display and a summary line counting them by severity. The zoom
 * and refresh callbacks come from Initialize, and until it is called, choosing an issue or
 * pressing Refresh does nothing. A chosen issue's keynote id goes to the zoom callback only when
 * SetField returns true and the new issue is not null.
 */
using System.Collections.ObjectModel;
using Keynotes.Core.Models;
using Keynotes.UI.Helpers;

namespace Keynotes.UI.ViewModels;

/// <summary>The QA report: its issues, zoom to the keynote of the chosen one, and refresh.</summary>
public sealed class QAReportViewModel : ViewModelBase
{
    private Action<string>? _zoomToKeynote;
    private Action? _refresh;
    private QAIssue? _selectedIssue;
    private string _summary = "";

    public QAReportViewModel()
    {
        RefreshCommand = new RelayCommand(_ => _refresh?.Invoke());
    }

    public RelayCommand RefreshCommand { get; }
    public ObservableCollection<QAIssue> Issues { get; } = new();
    public string Summary { get => _summary; private set => SetField(ref _summary, value); }

    /// <summary>Choosing an issue zooms to the elements that use its keynote.</summary>
    public QAIssue? SelectedIssue
    {
        get => _selectedIssue;
        set
        {
            if (SetField(ref _selectedIssue, value) && value != null)
                _zoomToKeynote?.Invoke(value.KeynoteId);
        }
    }

    public void Initialize(Action<string> zoomToKeynote, Action refresh)
    {
        _zoomToKeynote = zoomToKeynote;
        _refresh = refresh;
    }

    public void LoadResults(IReadOnlyList<QAIssue> issues)
    {
        // The same collection is cleared and refilled rather than replaced, so anything bound to
        // Issues keeps the same instance.
        Issues.Clear();
        foreach (var issue in issues) Issues.Add(issue);
        // Example: two errors and one warning give "3 issue(s): 2 error(s), 1 warning(s), 0
        // info."; an issue of any other severity would count only in the total.
        Summary = issues.Count == 0 ? "No issues found."
            : $"{issues.Count} issue(s): {issues.Count(i => i.Severity == QASeverity.Error)} error(s), "
              + $"{issues.Count(i => i.Severity == QASeverity.Warning)} warning(s), {issues.Count(i => i.Severity == QASeverity.Info)} info.";
    }
}
