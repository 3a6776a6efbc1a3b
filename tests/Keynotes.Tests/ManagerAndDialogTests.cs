/*
 * Drives the keynote manager and the dialog view models end to end against real files, a SQLite
 * sidecar and a local proxy. The manager saves add, edit and delete changes with revisions, and it
 * also handles drag-and-drop moves and picking a keynote. The smart-assign, AI-generate and
 * settings dialogs are covered as well. Each test builds its own file, database or proxy.
 */
using Keynotes.AI.Services;
using Keynotes.Core.Models;
using Keynotes.Core.Services;
using Keynotes.Data;
using Keynotes.Data.Repositories;
using Keynotes.Data.Schema;
using Keynotes.UI.ViewModels;

namespace Keynotes.Tests;

public class ManagerAndDialogTests
{
    /// <summary>
    /// Writes the sample file, creates its sidecar schema, builds the manager on one shared
    /// BackupService and loads the file through LoadCommand. The path and repository are returned
    /// so tests can inspect the saved file and the recorded revisions.
    /// </summary>
    private static (KeynoteManagerViewModel Vm, string Path, KeynoteMetadataRepository Repo) OpenManager()
    {
        var path = TestEnv.WriteFile(TestEnv.NewDir(), "k.txt", TestEnv.SampleLines);
        var factory = new SqliteConnectionFactory(KeynoteFileService.GetSidecarDbPath(path));
        SchemaManager.EnsureCreated(factory);
        var repo = new KeynoteMetadataRepository(factory);
        var backups = new BackupService();
        var vm = new KeynoteManagerViewModel(new KeynoteFileService(backups), repo, backups);
        vm.LoadCommand.Execute(path);
        return (vm, path, repo);
    }

    [Fact]
    public async Task ManagerSavesAddEditAndDeleteWithRevisionsAndPicksInPickerMode()
    {
        var (vm, path, repo) = OpenManager();
        Assert.Equal(new[] { "03", "09" }, vm.Roots.Select(n => n.Id));
        // Nothing has changed since loading, so Save cannot run.
        Assert.False(vm.SaveCommand.CanExecute(null));
        (KeynoteTree Tree, IReadOnlyList<string> Deleted)? saved = null;
        vm.Saved += (tree, deleted) => saved = (tree, deleted);

        Assert.True(vm.AddEntry("03.02", "03", "GROUT BASE PLATES."));
        // A second add with an id already present is refused with false.
        Assert.False(vm.AddEntry("03.02", "03", "AGAIN."));
        Assert.True(vm.UpdateEntry("03.01", "PROVIDE FORMED CONCRETE."));
        Assert.True(vm.DeleteEntry("09.01"));
        Assert.True(vm.SaveCommand.CanExecute(null));
        // Trace of the save: 09.01 is gone, 03.01 keeps its place with new text, and 03.02 is
        // written last rather than beside its parent. One backup is made, and each change leaves
        // one revision of the matching kind.
        vm.SaveCommand.Execute(null);

        Assert.Equal(new[] { "03\tCONCRETE\t", "03.01\tPROVIDE FORMED CONCRETE.\t03", "09\tFINISHES\t", "03.02\tGROUT BASE PLATES.\t03" },
            File.ReadAllLines(path));
        Assert.Single(Directory.GetFiles(Path.Combine(Path.GetDirectoryName(path)!, "Backups")));
        Assert.Equal("Added", Assert.Single(await repo.GetRevisionHistoryAsync("03.02")).ChangeType);
        var edit = Assert.Single(await repo.GetRevisionHistoryAsync("03.01"));
        Assert.Equal(("Edited", "PROVIDE CAST-IN-PLACE CONCRETE.", "PROVIDE FORMED CONCRETE."), (edit.ChangeType, edit.OldValue, edit.NewValue));
        Assert.Equal("Deleted", Assert.Single(await repo.GetRevisionHistoryAsync("09.01")).ChangeType);
        // The Saved event reports the ids deleted in that save, and Save is disabled again
        // afterwards.
        Assert.Equal(new[] { "09.01" }, saved!.Value.Deleted);
        Assert.False(vm.SaveCommand.CanExecute(null));

        bool? closed = null;
        vm.RequestClose += r => closed = r;
        // Outside picker mode ConfirmPick cannot run. After EnablePickerMode and a selection, it
        // stores the picked id and closes the dialog with true.
        Assert.False(vm.ConfirmPickCommand.CanExecute(null));
        vm.EnablePickerMode("Select a keynote");
        vm.SelectedKeynoteId = "03.02";
        vm.ConfirmPickCommand.Execute(null);
        Assert.Equal("03.02", vm.PickedKeynoteId);
        Assert.True(closed);
    }

    [Fact]
    public void DragAndDropMovesAcceptsBouncesAndIgnores()
    {
        var (vm, path, _) = OpenManager();
        // Dropping a node inside its own child or onto itself bounces back. Dropping a child
        // inside its current parent, or dropping 03 before 09 where it already stands, changes
        // nothing. None of these four moves marks the manager as changed.
        Assert.Equal(DragDropResult.BounceBack, vm.Move("03", "03.01", DropPosition.Inside));
        Assert.Equal(DragDropResult.BounceBack, vm.Move("03", "03", DropPosition.After));
        Assert.Equal(DragDropResult.NoOp, vm.Move("03.01", "03", DropPosition.Inside));
        Assert.Equal(DragDropResult.NoOp, vm.Move("03", "09", DropPosition.Before));
        Assert.False(vm.HasUnsavedChanges);

        // Two accepted moves: 09.01 moves under 03, then 09 moves ahead of 03. The saved file
        // lists 09 first with no children, then 03, 03.01, and 09.01 with parent 03.
        Assert.Equal(DragDropResult.Accepted, vm.Move("09.01", "03", DropPosition.Inside));
        Assert.Equal(DragDropResult.Accepted, vm.Move("09", "03", DropPosition.Before));
        vm.SaveCommand.Execute(null);
        Assert.Equal(new[] { "09\tFINISHES\t", "03\tCONCRETE\t", "03.01\tPROVIDE CAST-IN-PLACE CONCRETE.\t03", "09.01\tPAINT GYPSUM BOARD.\t03" },
            File.ReadAllLines(path));
    }

    [Fact]
    public void SmartAssignReturnsThePickedKeynote()
    {
        var vm = new SmartAssignViewModel();
        // A two-entry tree is enough; OK stays disabled until a keynote id is selected.
        vm.Initialize(new KeynoteTree(new[] { new KeynoteEntry("A", null, "G"), new KeynoteEntry("A.1", "A", "T.") }), 3, null);
        Assert.Null(vm.SelectedKeynoteId);
        Assert.False(vm.OkCommand.CanExecute(null));
        bool? closed = null;
        vm.RequestClose += r => closed = r;
        vm.SelectedKeynoteId = "A.1";
        vm.OkCommand.Execute(null);
        Assert.Equal("A.1", vm.SelectedKeynoteId);
        Assert.True(closed);
    }

    [Fact]
    public async Task AIGenerateDraftsThroughTheProxyAndConfirmsAFreeId()
    {
        using var proxy = TestEnv.StartProxy();
        var ai = new ProxyAIService(TestEnv.Settings(s => s.ProxyUrl = proxy.Url));
        // Splits each sample line into id, text and parent, turning an empty parent field into
        // null, to build the tree the dialog checks ids against.
        var tree = new KeynoteTree(TestEnv.SampleLines.Select(l => l.Split('\t'))
            .Select(f => new KeynoteEntry(f[0], f[2].Length > 0 ? f[2] : null, f[1])));
        var vm = new AIGenerateKeynoteViewModel(ai, tree, "", "Project units: Metric");

        // An empty description drafts nothing and sets a status message instead of calling the
        // proxy.
        await vm.DraftAsync();
        Assert.Equal("", vm.DraftText);
        Assert.Equal("Enter a description first.", vm.StatusMessage);

        vm.Description = "anchor bolts at base plates";
        await vm.DraftAsync();
        Assert.Equal("ANCHOR BOLTS AT BASE PLATES.", vm.DraftText);
        // Choosing parent 03 proposes 03.02, the next free child id, because 03.01 is taken.
        vm.SelectedParentId = "03";
        Assert.Equal("03.02", vm.KeynoteId);
        vm.KeynoteId = "03.01";
        // Confirming an id already in the tree leaves ConfirmedId null; confirming the free id
        // fills the confirmed text, parent and id.
        vm.ConfirmCommand.Execute(null);
        Assert.Null(vm.ConfirmedId);
        vm.KeynoteId = "03.02";
        vm.ConfirmCommand.Execute(null);
        Assert.Equal(("ANCHOR BOLTS AT BASE PLATES.", "03", "03.02"), (vm.ConfirmedText, vm.ConfirmedParentId, vm.ConfirmedId));
    }

    [Fact]
    public async Task SettingsAreSavedAndARefusedKeyIsReported()
    {
        using var proxy = TestEnv.StartProxy();
        var store = TestEnv.Settings();
        var vm = new SettingsViewModel(store)
        {
            OfficeStandardPath = "/office.txt", ProxyUrl = proxy.Url, AIAssistEnabled = false, MaxTokensPerRequest = 99,
        };
        // Saving goes through the shared store, so a second view model built on the same store
        // reads back the four values set here.
        vm.SaveCommand.Execute(null);
        var again = new SettingsViewModel(store);
        Assert.Equal(("/office.txt", proxy.Url, false, 99), (again.OfficeStandardPath, again.ProxyUrl, again.AIAssistEnabled, again.MaxTokensPerRequest));

        again.LicenseKey = "ABC-123";
        // The proxy refuses the key. The status starts with the refusal text, and neither the key
        // nor an auth token is stored.
        await again.ActivateAsync();
        Assert.StartsWith("Licence key not recognised.", again.LicenseStatus);
        Assert.Null(store.Load().LicenseKey);
        Assert.Null(store.Load().AuthToken);
    }
}
