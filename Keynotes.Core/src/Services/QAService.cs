/*
 * Produces the QA report as a flat list in a fixed order: used ids missing from the file, then the
 * per-entry checks in file order, then duplicate-text warnings. Ids that other entries name as a
 * parent are left out of the not-used check, so group headings are not reported as unused.
 */
using Keynotes.Core.Comparison;
using Keynotes.Core.Models;

namespace Keynotes.Core.Services;

/// <summary>The checks of the QA report, on the keynote file and the ids the model uses.</summary>
public sealed class QAService
{
    private readonly CleanupService _cleanup;

    public QAService(CleanupService cleanup)
    {
        _cleanup = cleanup;
    }

    public IReadOnlyList<QAIssue> RunAllChecks(KeynoteTree tree, IEnumerable<string> usedKeynoteIds)
    {
        var used = new HashSet<string>(usedKeynoteIds);
        var parents = new HashSet<string>(tree.AllEntries.Where(e => e.ParentId != null).Select(e => e.ParentId!));
        var issues = new List<QAIssue>();

        // Missing ids are sorted ordinally, so the report order does not depend on the order of
        // usedKeynoteIds.
        foreach (var id in used.Where(id => !tree.Contains(id)).OrderBy(id => id, StringComparer.Ordinal))
            issues.Add(new QAIssue(id, QASeverity.Error, "Used in the model but missing from the keynote file."));

        foreach (var entry in tree.AllEntries)
        {
            if (entry.ParentId != null && !tree.Contains(entry.ParentId))
                issues.Add(new QAIssue(entry.Id, QASeverity.Error, $"Parent '{entry.ParentId}' is not in the keynote file."));
            if (string.IsNullOrWhiteSpace(entry.Text))
                issues.Add(new QAIssue(entry.Id, QASeverity.Warning, "Keynote text is empty."));
            else if (_cleanup.CleanText(entry.Text) != entry.Text)
                issues.Add(new QAIssue(entry.Id, QASeverity.Info, "Keynote text has stray whitespace."));
            if (!parents.Contains(entry.Id) && !used.Contains(entry.Id))
                issues.Add(new QAIssue(entry.Id, QASeverity.Info, "Not used in the model."));
        }

        foreach (var group in DuplicateDetector.FindExactDuplicates(tree.AllEntries))
            foreach (var entry in group.Entries.Skip(1))
                issues.Add(new QAIssue(entry.Id, QASeverity.Warning, $"Same text as '{group.Entries[0].Id}'."));

        return issues;
    }
}
