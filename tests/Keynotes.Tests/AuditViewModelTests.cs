/*
 * Exercises the browser-pane and audit-dialog view models with no window shown. Each test builds a
 * view model and wires its callbacks or events to lists that record what is handed on. It then
 * drives the commands and checks both the bound collections and the recorded calls. Tree-based
 * tests share the four-entry sample hierarchy of roots 03 and 09, each with one child.
 */
using Keynotes.Core.Models;
using Keynotes.Core.Services;
using Keynotes.UI;
using Keynotes.UI.ViewModels;

namespace Keynotes.Tests;

public class AuditViewModelTests
{
    /// <summary>
    /// Writes the sample lines into a fresh directory on every call, so each test loads its own
    /// file and tree and no state carries over between tests.
    /// </summary>
    private static KeynoteTree Sample() => new KeynoteFileService(new BackupService())
        .LoadTree(TestEnv.WriteFile(TestEnv.NewDir(), "k.txt", TestEnv.SampleLines));

    [Fact]
    public void BrowserShowsTheTreeAndHandsOnTheSelectedKeynote()
    {
        var vm = new KeynoteBrowserViewModel();
        var calls = new List<string>();
        // Each callback appends a tagged string, so the single ordered list checked after the
        // commands run proves which callback fired, in what order and with which id and text.
        vm.OnApplyRequested = id => calls.Add("apply " + id);
        vm.OnRenameRequested = (id, text) => calls.Add($"rename {id} {text}");
        vm.OnOpenManagerRequested = id => calls.Add("open " + id);
        vm.OnPlaceUserKeynoteRequested = id => calls.Add("place " + id);
        vm.OnRefreshRequested = () => calls.Add("refresh");

        vm.LoadTree(Sample());
        Assert.Equal(new[] { "03", "09" }, vm.Roots.Select(n => n.Id));
        Assert.Equal("03.01", vm.Roots[0].Children.Single().Id);
        // Loading selects nothing, so Apply cannot run. An id absent from the tree makes
        // NavigateToKeynote return false and leaves things as they were. A known child id returns
        // true and fills SelectedText with that entry's text.
        Assert.False(vm.ApplyCommand.CanExecute(null));
        Assert.False(vm.NavigateToKeynote("99"));
        Assert.True(vm.NavigateToKeynote("09.01"));
        Assert.Equal("PAINT GYPSUM BOARD.", vm.SelectedText);
        // A keynote is selected but no rename text has been entered, and Rename still reports that
        // it cannot run.
        Assert.False(vm.RenameCommand.CanExecute(null));

        vm.ApplyCommand.Execute(null);
        vm.RenameText = "PAINT ALL GYPSUM BOARD.";
        vm.RenameCommand.Execute(null);
        vm.OpenManagerCommand.Execute(null);
        vm.PlaceUserKeynoteCommand.Execute(null);
        vm.RefreshCommand.Execute(null);
        Assert.Equal(new[] { "apply 09.01", "rename 09.01 PAINT ALL GYPSUM BOARD.", "open 09.01", "place 09.01", "refresh" }, calls);

        // Clearing drops the selection as well as the roots.
        vm.ClearTree();
        Assert.Empty(vm.Roots);
        Assert.Null(vm.SelectedKeynoteId);
    }

    [Fact]
    public void DuplicateMergeChoicesComeOutAsTheCommandReadsThem()
    {
        // Builds one duplicate group of three entries, A, B and C, all kept at first, and checks
        // the remap rules. A discarded entry may only point at an entry that is still kept.
        var vm = new DuplicateMergeViewModel();
        var group = new DuplicateGroupVM { Text = "PAINT.", GroupKey = "DupGroup_0" };
        group.Entries = new[] { "A", "B", "C" }.Select(id => new DuplicateEntryVM { Id = id, GroupKey = "DupGroup_0", IsKept = true }).ToList();
        // The Group back-reference is set on each entry only after the group's list exists,
        // because the entries are created before the group holds them.
        foreach (var entry in group.Entries) entry.Group = group;
        vm.Groups.Add(group);

        var (a, b, c) = (group.Entries[0], group.Entries[1], group.Entries[2]);
        b.IsKept = false;
        b.RemapTargetId = "C";
        a.IsKept = false;
        a.RemapTargetId = "B";
        // Trace: B was discarded first and remapped to C. When A is discarded and pointed at B,
        // the target is refused because B is no longer kept. A's target stays null and its only
        // choice is C, the sole kept entry.
        Assert.Null(a.RemapTargetId);
        Assert.Equal(new[] { "C" }, a.RemapChoices);
        bool? closed = null;
        // RequestClose carries the dialog result, and OK raises it with true.
        vm.RequestClose += r => closed = r;
        vm.OkCommand.Execute(null);

        Assert.True(closed);
        Assert.Equal(new[] { "C" }, group.Entries.Where(e => e.IsKept).Select(e => e.Id));
        // After OK, C is the only kept entry. A stays discarded with no target, and B keeps its
        // remap to C.
        Assert.Equal(new[] { ("A", (string?)null), ("B", "C") }, group.Entries.Where(e => !e.IsKept).Select(e => (e.Id, e.RemapTargetId)));
        c.IsKept = false;
        // Discarding C, the target B relied on, clears B's remap.
        Assert.Null(b.RemapTargetId);
    }

    [Fact]
    public void OfficeStandardComparisonCountsEachKindAndThrowsOnAMissingFile()
    {
        // The office file holds 03, 03.01 with new text, and 05. The project holds 03, 03.01 and
        // 09.
        var dir = TestEnv.NewDir();
        var office = TestEnv.WriteFile(dir, "office.txt", "03\tCONCRETE\t", "03.01\tPROVIDE FORMED CONCRETE.\t03", "05\tMETALS\t");
        var files = new KeynoteFileService(new BackupService());
        var vm = new OfficeStandardViewModel(files, new MergeService());
        // Take(3) keeps the first three sample entries in file order: 03, 03.01 and 09.
        var project = new KeynoteTree(Sample().AllEntries.Take(3));
        vm.SetProjectData(project, "/k.txt");

        vm.CompareCommand.Execute(office);
        // Worked count: 05 is only in the office file (added), 09 is only in the project
        // (removed), 03.01 has different text (modified), and 03 is the same (unchanged). That
        // gives one of each.
        Assert.Equal((1, 1, 1, 1), (vm.AddedCount, vm.RemovedCount, vm.ModifiedCount, vm.UnchangedCount));

        // A missing office file is not caught inside the command; FileNotFoundException propagates
        // out of Execute.
        Assert.Throws<FileNotFoundException>(() => vm.CompareCommand.Execute(Path.Combine(dir, "missing.txt")));
    }

    [Fact]
    public void QAReportListsIssuesAndCallsBackWithTheChosenKeynote()
    {
        // Initialize takes a zoom callback that receives a keynote id and a refresh callback with
        // no arguments. Both are recorded here.
        var vm = new QAReportViewModel();
        var zoomed = new List<string>();
        var refreshed = 0;
        vm.Initialize(zoomed.Add, () => refreshed++);
        vm.LoadResults(new[] { new QAIssue("Z.9", QASeverity.Error, "missing"), new QAIssue("A.2", QASeverity.Info, "unused") });
        Assert.Equal(2, vm.Issues.Count);
        // The summary counts issues by severity: one error, no warnings and one info, out of two.
        Assert.Equal("2 issue(s): 1 error(s), 0 warning(s), 1 info.", vm.Summary);
        // After the second issue is selected and Refresh runs, the zoom callback has received only
        // that issue's id and the refresh callback has run exactly once.
        vm.SelectedIssue = vm.Issues[1];
        vm.RefreshCommand.Execute(null);
        Assert.Equal(new[] { "A.2" }, zoomed);
        Assert.Equal(1, refreshed);
    }

    [Fact]
    public void UsageInspectorListsUseAndHandsOnChosenElementIds()
    {
        // Initialize takes three callbacks in order: select element ids, zoom to element ids, and
        // ask for a keynote's usage.
        var vm = new UsageInspectorViewModel();
        var (selected, zoomed, asked) = (new List<long>(), new List<long>(), new List<string>());
        vm.Initialize(selected.AddRange, zoomed.AddRange, asked.Add);
        // The list merges tree ids with used ids. X.1 is used but not in the tree and still
        // appears, after the tree ids. IsUsed is true only for ids in the used list.
        vm.PopulateKeynoteList(Sample(), new[] { "03.01", "X.1" });
        Assert.Equal(new[] { ("03", false), ("03.01", true), ("09", false), ("09.01", false), ("X.1", true) },
            vm.Keynotes.Select(k => (k.Id, k.IsUsed)));

        // Selecting a keynote asks for its usage through the third callback, passing its id.
        vm.SelectedKeynote = vm.Keynotes[1];
        Assert.Equal(new[] { "03.01" }, asked);
        vm.LoadUsage("03.01", "PROVIDE CAST-IN-PLACE CONCRETE.", new[]
        {
            new UsageRecord(11, "Walls", "", "Generic", "Element"), new UsageRecord(12, "Floors", "", "Slab", "Type"),
            new UsageRecord(13, "Materials", "", "Concrete", "Material"),
        });
        // No usage row is chosen yet, so Select cannot run. IsChosen is set directly afterwards,
        // so RefreshCommands is called to re-evaluate the commands.
        Assert.False(vm.SelectCommand.CanExecute(null));
        vm.Usages[0].IsChosen = vm.Usages[2].IsChosen = true;
        vm.RefreshCommands();
        vm.SelectCommand.Execute(null);
        vm.ZoomCommand.Execute(null);
        // Both Select and Zoom hand on the chosen rows' element ids in row order, 11 then 13,
        // skipping row 12.
        Assert.Equal(new long[] { 11, 13 }, selected);
        Assert.Equal(new long[] { 11, 13 }, zoomed);
    }
}
