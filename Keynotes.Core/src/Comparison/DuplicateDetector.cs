using Keynotes.Core.Models;

namespace Keynotes.Core.Comparison;

/// <summary>Entries that share one text, in file order.</summary>
public sealed record DuplicateGroup(IReadOnlyList<KeynoteEntry> Entries);

public static class DuplicateDetector
{
    /// <summary>
    /// Groups of two or more entries with exactly the same text, ordered by their first entry;
    /// blank texts are not grouped.
    /// </summary>
    public static IReadOnlyList<DuplicateGroup> FindExactDuplicates(IEnumerable<KeynoteEntry> entries) =>
        entries.Where(e => !string.IsNullOrWhiteSpace(e.Text))
            .GroupBy(e => e.Text, StringComparer.Ordinal)
            .Where(g => g.Count() > 1)
            .Select(g => new DuplicateGroup(g.ToList()))
            .ToList();
}
