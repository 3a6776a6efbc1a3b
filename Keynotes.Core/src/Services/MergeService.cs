/*
 * Gives every key of the project and standard trees one MergeAction. Project entries come first in
 * file order, followed by entries found only in the standard, also in file order.
 */
using Keynotes.Core.Models;

namespace Keynotes.Core.Services;

/// <summary>Compares a project's keynotes with the office standard, one decision per key.</summary>
public sealed class MergeService
{
    public IReadOnlyList<MergeDecision> Compare(KeynoteTree project, KeynoteTree standard)
    {
        var decisions = new List<MergeDecision>();
        foreach (var entry in project.AllEntries)
        {
            var match = standard.GetById(entry.Id);
            // Unchanged needs both the text and the parent to match by ordinal string equality; a
            // different parent alone counts as Modified.
            var action = match == null ? MergeAction.Removed
                : match.Text == entry.Text && match.ParentId == entry.ParentId ? MergeAction.Unchanged
                : MergeAction.Modified;
            decisions.Add(new MergeDecision(entry.Id, action));
        }
        foreach (var entry in standard.AllEntries.Where(e => !project.Contains(e.Id)))
            decisions.Add(new MergeDecision(entry.Id, MergeAction.Added));
        return decisions;
    }
}
