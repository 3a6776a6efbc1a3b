/*
 * Exercises the add-in's Revit commands and services against in-memory documents, elements,
 * materials and transactions. Covered are missing-keynote reporting, keynote assignment to
 * elements and materials, and usage lookup. Also tested are AI location context, pre-flight
 * checks, keynote-file linking, cloud auto-connect, the browser pane toggle and the external-event
 * bridge. Output that would appear in dialogs is captured from the console.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Keynotes.AI.Services;
using Keynotes.Core.Models;
using Keynotes.Revit.App;
using Keynotes.Revit.Commands;
using Keynotes.Revit.EventHandlers;
using Keynotes.Revit.Services;
using Keynotes.UI.App;

namespace Keynotes.Tests;

public class RevitTests
{
    /// <summary>
    /// Each call writes the sample lines to a new directory, giving every test its own keynote
    /// file.
    /// </summary>
    private static string SampleFile() => TestEnv.WriteFile(TestEnv.NewDir(), "Tower_keynotes.txt", TestEnv.SampleLines);

    [Fact]
    public void MissingKeynotesReportsOnlyTheIdNotInTheFileAndCancelsWithoutAFile()
    {
        RevitEnv.RegisterServices();
        var doc = new Document("Tower", "/projects/Tower.rvt");
        // The model uses 03.01 twice, 09.01 once and 99.99 once. Only 99.99 is absent from the
        // file, and it must be reported once.
        foreach (var id in new[] { "03.01", "09.01", "99.99", "03.01" }) RevitEnv.Keynoted(doc, "Wall", id);
        var app = RevitEnv.Open(doc);
        new RevitKeynoteService(app).SetKeynoteFilePath(SampleFile());

        var message = "";
        var result = Result.Failed;
        var output = RevitEnv.Console(() => result = new MissingKeynotesCommand().Execute(new ExternalCommandData(app), ref message, new ElementSet()));
        Assert.Equal(Result.Succeeded, result);
        Assert.Contains("Found 1 keynote(s) used in the model but not defined in the file:\n\n99.99", output);
        Assert.DoesNotContain("03.01", output);

        var empty = RevitEnv.Open(new Document("Empty"));
        // A document with no keynote file set cancels the command with a message rather than
        // reporting.
        output = RevitEnv.Console(() => result = new MissingKeynotesCommand().Execute(new ExternalCommandData(empty), ref message, new ElementSet()));
        Assert.Equal(Result.Cancelled, result);
        Assert.Contains("No valid keynote file found.", output);
    }

    [Fact]
    public void ElementAndMaterialAssignmentWriteTheKeynoteAndCountOnlyWrittenOnes()
    {
        var doc = new Document("Tower");
        var plain = RevitEnv.Keynoted(doc, "Wall", null);
        var locked = RevitEnv.Keynoted(doc, "Locked wall", "OLD", readOnly: true);
        var type = doc.Add(new ElementType("Door type", "Doors").WithParameter(BuiltInParameter.KEYNOTE_PARAM, null));
        var door = doc.Add(new Element("Door", "Doors") { TypeId = type.Id });
        // Trace: the plain wall is written. The read-only locked wall keeps OLD. The door has no
        // keynote of its own, so its type's parameter is written. The last id adds nothing, giving
        // a count of 2.
        var output = RevitEnv.Console(() => BaseAssignKeynoteCommand.AssignToElements(doc, new[] { plain.Id, locked.Id, door.Id, new ElementId(1L) }, "03.01"));
        Assert.Contains("Assigned keynote '03.01' to 2 element(s).", output);
        Assert.Equal(("03.01", "OLD", "03.01"), (plain.get_Parameter(BuiltInParameter.KEYNOTE_PARAM)!.AsString(),
            locked.get_Parameter(BuiltInParameter.KEYNOTE_PARAM)!.AsString(), type.get_Parameter(BuiltInParameter.KEYNOTE_PARAM)!.AsString()));

        var concrete = doc.Add((Material)new Material("Concrete").WithParameter(BuiltInParameter.KEYNOTE_PARAM, null));
        // Concrete is reached through both the wall and the door but is written and counted once.
        // Glass is read-only and is skipped, so the count is 1.
        var glass = doc.Add((Material)new Material("Glass").WithParameter(BuiltInParameter.KEYNOTE_PARAM, "X", isReadOnly: true));
        plain.MaterialIds.AddRange(new[] { concrete.Id, glass.Id });
        door.MaterialIds.Add(concrete.Id);
        output = RevitEnv.Console(() => BaseAssignKeynoteCommand.AssignToMaterials(doc, new[] { plain.Id, door.Id }, "09.01"));
        Assert.Contains("Assigned keynote '09.01' to 1 material(s).", output);
        Assert.Equal("09.01", concrete.get_Parameter(BuiltInParameter.KEYNOTE_PARAM)!.AsString());
    }

    [Fact]
    public void UsageIsFoundOnInstancesTypesAndMaterials()
    {
        var doc = new Document("Tower");
        var wall = RevitEnv.Keynoted(doc, "Wall", "03.01");
        var symbol = doc.Add(new FamilySymbol("36x84", new Family("Door"), "Doors"));
        // The keynote is set on the door type, not on the instances, so both doors report it as
        // Type usage.
        symbol.WithParameter(BuiltInParameter.ALL_MODEL_KEYNOTE, "03.01");
        var doors = new[] { doc.Add(new FamilyInstance(symbol) { TypeId = symbol.Id }), doc.Add(new FamilyInstance(symbol) { TypeId = symbol.Id }) };
        doc.Add(new Material("Concrete")).WithParameter(BuiltInParameter.ALL_MODEL_KEYNOTE, "03.01");
        RevitEnv.Keynoted(doc, "Other wall", "09.01");

        var records = new RevitKeynoteService(RevitEnv.Open(doc)).FindElementsWithKeynote("03.01");
        // The first three records are the wall (Element) and the two doors (Type). A door's Family
        // and Type come from the family and symbol names.
        Assert.Equal(new[] { (wall.Id.Value, "Element"), (doors[0].Id.Value, "Type"), (doors[1].Id.Value, "Type") },
            records.Take(3).Select(r => (r.ElementId, r.KeynoteType)));
        Assert.Equal(("Door", "36x84"), (records[1].Family, records[1].Type));
        // The material record lists category Materials with the material name as its Type.
        Assert.Equal(("Materials", "Concrete", "Material"), (records[3].Category, records[3].Type, records[3].KeynoteType));
        Assert.Equal(4, records.Count);

        // The same model gives 03.01 a count of 3 here, while FindElementsWithKeynote returned 4
        // records; 09.01 counts 1.
        var counts = KeynoteUsageScanner.CountAllUsages(doc);
        Assert.Equal(3, counts["03.01"]);
        Assert.Equal(1, counts["09.01"]);
    }

    [Fact]
    public void AIContextTakesTheProjectCountryFromTheAddress()
    {
        var doc = new Document("Tower");
        var context = new BIMElementContext();
        doc.ProjectInformation.Address = "100 Main St, Los Angeles, CA 90012";
        // The country is taken from the project address. A United States address yields United
        // States in the context block.
        BaseAIAssignKeynoteCommand.ReadProjectLocation(doc, context);
        Assert.Contains("Project country: United States", context.ToAIContextBlock());

        doc.ProjectInformation.Address = "1 Front St, Toronto, ON, CA M5J 2X2";
        // Reading again into the same context replaces the country, so a Canadian address leaves
        // Canada.
        BaseAIAssignKeynoteCommand.ReadProjectLocation(doc, context);
        Assert.Equal("Canada", context.ProjectCountry);
    }

    [Fact]
    public void PreFlightStopsOnAMissingFileAndOnElementsOwnedByOthers()
    {
        // In a workshared document, three walls are owned by other users (u1, u2, u1) and a fourth
        // wall is free.
        var doc = new Document("Tower") { IsWorkshared = true };
        var walls = new[] { "u1", "u2", "u1" }.Select(owner =>
        {
            var wall = RevitEnv.Keynoted(doc, "Wall", null);
            doc.OwnedByOtherUsers[wall.Id] = owner;
            return wall.Id;
        }).Append(RevitEnv.Keynoted(doc, "Free wall", null).Id).ToList();

        // A missing file blocks the run before ownership is checked, and the result reports the
        // file as inaccessible.
        var missing = PreFlightValidator.Validate(doc, walls, Path.Combine(TestEnv.NewDir(), "none.txt"));
        Assert.False(missing.CanProceed || missing.IsFileAccessible);
        Assert.StartsWith("Keynote file not found", missing.FailureReason);

        var owned = PreFlightValidator.Validate(doc, walls, SampleFile());
        Assert.False(owned.CanProceed);
        Assert.Equal(walls.Take(3), owned.UneditableElements.Select(u => u.Id));
        Assert.StartsWith("3 element(s) are not editable", owned.FailureReason);
        // Three uneditable walls are listed in input order, and u1 appears only once in the reason
        // even though it owns two walls.
        Assert.Single(owned.FailureReason!.Split("u1").Skip(1));

        // The free wall alone with no file path passes. Once the document is no longer workshared,
        // even the owned walls pass.
        Assert.True(PreFlightValidator.Validate(doc, walls.Skip(3), null).CanProceed);
        doc.IsWorkshared = false;
        Assert.True(PreFlightValidator.Validate(doc, walls, SampleFile()).CanProceed);
    }

    [Fact]
    public void KeynoteFilePathIsSetReadAndReloaded()
    {
        var doc = new Document("Tower", "/projects/Tower.rvt");
        var service = new RevitKeynoteService(RevitEnv.Open(doc));
        // A new document has no keynote file set, so GetKeynoteFilePath returns null. After
        // setting, both the resolved path and the raw path equal the path given.
        Assert.Null(service.GetKeynoteFilePath());
        var path = SampleFile();
        service.SetKeynoteFilePath(path);
        Assert.Equal(path, service.GetKeynoteFilePath());
        Assert.Equal(path, service.GetRawKeynoteFilePath());

        // Setting a path that does not exist throws and leaves the previous path in place.
        Assert.Throws<InvalidOperationException>(() => service.SetKeynoteFilePath(Path.Combine(TestEnv.NewDir(), "missing.txt")));
        Assert.Equal(path, service.GetKeynoteFilePath());

        using var t = new Transaction(doc, "Reload");
        t.Start();
        // The reload runs inside an open transaction and returns OK on success.
        Assert.Equal("OK", service.ReloadKeynoteTable(path));
        t.Commit();
    }

    [Fact]
    public async Task CloudLinkIsKeptInTheModelAndAutoConnectDownloadsTheProject()
    {
        using var proxy = TestEnv.StartProxy();
        // Settings with a proxy URL and licence key are written before services are registered, so
        // the resolved cloud service uses them.
        TestEnv.Settings(s => { s.ProxyUrl = proxy.Url; s.LicenseKey = "customer-key"; });
        RevitEnv.RegisterServices();
        var cloud = ServiceLocator.Resolve<CloudKeynoteService>();
        var project = await cloud.CreateProjectAsync("Tower");
        await cloud.UploadFromFileAsync(project.Id, SampleFile());

        var doc = new Document("Tower", "/projects/Tower.rvt");
        using (var t = new Transaction(doc, "Link"))
        {
            t.Start();
            CloudSettingsStorage.SetCloudProject(doc, 999, "Old");
            // Linking twice in one transaction replaces the first link, so only the later project
            // id and name are read back.
            CloudSettingsStorage.SetCloudProject(doc, project.Id, "Tower");
            t.Commit();
        }
        Assert.Equal((project.Id, "Tower"), (CloudSettingsStorage.GetCloudProjectId(doc), CloudSettingsStorage.GetCloudProjectName(doc)));

        var app = RevitEnv.Open(doc);
        // Auto-connect downloads the linked project into a CloudCache folder named by project id
        // and sets that file as the model's keynote file. It also stores the project id in the
        // settings.
        Assert.True(CloudSyncHelper.TryAutoConnectCloudProject(app));
        var path = new RevitKeynoteService(app).GetKeynoteFilePath()!;
        Assert.EndsWith(Path.Combine("CloudCache", project.Id.ToString(), "Tower_keynotes.txt"), path);
        Assert.Equal(TestEnv.SampleLines, File.ReadAllLines(path));
        Assert.Equal(project.Id, ServiceLocator.Resolve<Keynotes.Core.Interfaces.ISettingsProvider>().Load().CloudProjectId);

        using (var t = new Transaction(doc, "Unlink"))
        {
            t.Start();
            CloudSettingsStorage.ClearCloudProject(doc);
            t.Commit();
        }
        Assert.Null(CloudSettingsStorage.GetCloudProjectId(doc));
    }

    /// <summary>
    /// A pane provider with no setup; only its registration under the browser's pane id matters to
    /// the toggle.
    /// </summary>
    private sealed class BlankPane : IDockablePaneProvider
    {
        public void SetupDockablePane(DockablePaneProviderData data) { }
    }

    [Fact]
    public void ToggleShowsThenHidesTheRegisteredPane()
    {
        var app = RevitEnv.Open(new Document("Tower"));
        var message = "";
        var command = new ToggleKeynoteBrowserCommand();
        // Before the pane is registered the toggle fails; afterwards each run flips it between
        // shown and hidden.
        Assert.Equal(Result.Failed, command.Execute(new ExternalCommandData(app), ref message, new ElementSet()));

        new UIControlledApplication(app).RegisterDockablePane(KeynoteBrowserPaneProvider.PaneId, "Keynote Browser", new BlankPane());
        var pane = app.GetDockablePane(KeynoteBrowserPaneProvider.PaneId)!;
        Assert.Equal(Result.Succeeded, command.Execute(new ExternalCommandData(app), ref message, new ElementSet()));
        Assert.True(pane.IsShown());
        Assert.Equal(Result.Succeeded, command.Execute(new ExternalCommandData(app), ref message, new ElementSet()));
        Assert.False(pane.IsShown());
    }

    [Fact]
    public async Task EventBridgeRunsQueuedActionsWhenRaised()
    {
        var app = RevitEnv.Open(new Document("Tower"));
        var handler = new RevitExternalEventHandler();
        // The bridge queues each action on the external event and completes its task once the
        // action has run with the open application.
        var bridge = new RevitEventBridge(ExternalEvent.Create(handler), handler);
        var ran = new List<UIApplication>();
        await bridge.RunAsync(ran.Add);
        await bridge.RunAsync(ran.Add);
        Assert.Equal(new[] { app, app }, ran);
        // An exception thrown inside a queued action comes back through the awaited task.
        await Assert.ThrowsAsync<InvalidOperationException>(() => bridge.RunAsync(_ => throw new InvalidOperationException("boom")));
    }
}
