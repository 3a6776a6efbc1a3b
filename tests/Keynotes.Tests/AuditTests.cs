/*
 * Tests the keynote audit services on small hand-built lists: duplicate detection over raw
 * entries, comparison of a project tree with a standard tree, and the combined QA checks over a
 * tree plus the ids used in the model. Each test asserts the exact expected output, so the order
 * of the results is tested as well.
 */
using Keynotes.Core.Comparison;
using Keynotes.Core.Models;
using Keynotes.Core.Services;

namespace Keynotes.Tests;

public class AuditTests
{
    private static KeynoteEntry E(string id, string? parent, string text) => new(id, parent, text);

    [Fact]
    public void FindsEachDuplicateGroupInFileOrder()
    {
        var entries = new[]
        {
            E("A", null, "GROUP"), E("A.1", "A", "SEAL JOINTS."), E("A.2", "A", "PAINT."),
            E("A.3", "A", "SEAL JOINTS."), E("A.4", "A", "PAINT."), E("A.5", "A", "UNIQUE."), E("A.6", "A", "SEAL JOINTS."),
            E("A.7", "A", " "), E("A.8", "A", " "), E("A.9", "A", "seal joints."),
        };
        // The two blank texts and the lower-case copy of SEAL JOINTS. must not form a group or
        // join one, so only two groups are expected, each listed in file order.
        var groups = DuplicateDetector.FindExactDuplicates(entries);
        Assert.Equal(2, groups.Count);
        Assert.Equal(new[] { "A.1", "A.3", "A.6" }, groups[0].Entries.Select(e => e.Id));
        Assert.Equal(new[] { "A.2", "A.4" }, groups[1].Entries.Select(e => e.Id));
    }

    [Fact]
    public void ComparesAProjectWithTheOfficeStandard()
    {
        var project = new KeynoteTree(new[] { E("A", null, "G"), E("A.1", "A", "OLD."), E("A.2", "A", "PROJECT ONLY.") });
        var standard = new KeynoteTree(new[] { E("A", null, "G"), E("A.1", "A", "NEW."), E("A.3", "A", "STANDARD ONLY.") });
        var decisions = new MergeService().Compare(project, standard).ToDictionary(d => d.KeynoteId, d => d.Action);
        Assert.Equal(new Dictionary<string, MergeAction>
        {
            ["A"] = MergeAction.Unchanged, ["A.1"] = MergeAction.Modified,
            ["A.2"] = MergeAction.Removed, ["A.3"] = MergeAction.Added,
        }, decisions);
        // A.1 keeps the same text but now has a null parent, and it must still count as Modified,
        // so a change of parent alone counts as a change.
        var moved = new KeynoteTree(new[] { E("A", null, "G"), E("A.1", null, "NEW.") });
        Assert.Equal(MergeAction.Modified, new MergeService().Compare(moved, standard).Single(d => d.KeynoteId == "A.1").Action);
    }

    [Fact]
    public void QAChecksReportOneIssueForEachFaultAndNoneForACleanFile()
    {
        var tree = new KeynoteTree(new[]
        {
            E("A", null, "GROUP"), E("A.1", "A", "USED."), E("A.2", "A", "UNUSED."), E("B.1", "B", "ORPHAN."),
            E("A.3", "A", ""), E("A.4", "A", "USED."), E("A.5", "A", "TWO  SPACES."),
        });
        // Z.9 is used but is not in the tree, A.2 is in the tree but unused, B.1 sits under a
        // missing B, A.3 is empty, A.5 has a double space, and A.4 repeats A.1's text; the
        // expected list fixes both the severity and the order of the issues.
        var issues = new QAService(new CleanupService()).RunAllChecks(tree, new[] { "A.1", "B.1", "A.3", "A.4", "A.5", "Z.9" });
        Assert.Equal(new[]
        {
            ("Z.9", QASeverity.Error), ("A.2", QASeverity.Info), ("B.1", QASeverity.Error),
            ("A.3", QASeverity.Warning), ("A.5", QASeverity.Info), ("A.4", QASeverity.Warning),
        }, issues.Select(i => (i.KeynoteId, i.Severity)));

        var clean = new KeynoteTree(new[] { E("A", null, "GROUP"), E("A.1", "A", "USED.") });
        Assert.Empty(new QAService(new CleanupService()).RunAllChecks(clean, new[] { "A.1" }));
    }
}
