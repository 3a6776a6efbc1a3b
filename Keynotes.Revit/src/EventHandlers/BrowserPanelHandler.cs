using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Keynotes.Core.Services;
using Keynotes.Revit.Commands;
using Keynotes.Revit.Services;
using Keynotes.UI.App;
using Keynotes.UI.Views;

namespace Keynotes.Revit.EventHandlers;

/// <summary>Runs the Keynote Browser's pending request in Revit's API context.</summary>
public sealed class BrowserPanelHandler : IExternalEventHandler
{
    public enum RequestType { Refresh, Apply, OpenManager, Rename, PlaceUserKeynote }

    public KeynoteBrowserPanel? Panel { get; set; }
    /// <summary>
    /// The panel sets these and raises the event; only the last request set before Execute runs.
    /// </summary>
    public RequestType? PendingRequest { get; set; }
    public string? PendingKeynoteId { get; set; }
    public string? PendingNewText { get; set; }

    public void Execute(UIApplication app)
    {
        // The request is copied and cleared before running, so a failure is not repeated on the
        // next raise.
        var request = PendingRequest;
        var keynoteId = PendingKeynoteId;
        PendingRequest = null;
        try
        {
            switch (request)
            {
                case RequestType.Refresh: Refresh(app); break;
                // Apply or Rename without a keynote id does nothing.
                case RequestType.Apply when keynoteId != null: Apply(app, keynoteId); break;
                case RequestType.OpenManager: OpenKeynoteManagerCommand.Open(app, keynoteId); break;
                case RequestType.Rename when keynoteId != null && !string.IsNullOrWhiteSpace(PendingNewText):
                    Rename(app, keynoteId, PendingNewText!.Trim()); break;
                case RequestType.PlaceUserKeynote: PlaceUserKeynote(app); break;
            }
        }
        catch (Exception ex)
        {
            // Errors are shown to the user, never rethrown into Revit.
            TaskDialog.Show("Keynote Browser", ex.Message);
        }
    }

    public string GetName() => "Keynote Browser";

    /// <summary>Reloads the panel's tree from the project's keynote file.</summary>
    private void Refresh(UIApplication app)
    {
        var path = new RevitKeynoteService(app).GetKeynoteFilePath();
        // With no keynote file, the panel is emptied rather than showing an error.
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            Panel?.ClearTree();
            return;
        }
        Panel?.LoadTree(ServiceLocator.Resolve<KeynoteFileService>().LoadTree(path), path);
    }

    private static void Apply(UIApplication app, string keynoteId)
    {
        if (!LicenseGuard.RequireLicense()) return;
        var uiDoc = app.ActiveUIDocument;
        var selected = uiDoc?.Selection.GetElementIds().ToList() ?? new List<ElementId>();
        if (uiDoc == null || selected.Count == 0)
        {
            TaskDialog.Show("Keynotes", "Select the elements to assign the keynote to first.");
            return;
        }
        // With a null path, only the selected elements are validated.
        var check = PreFlightValidator.Validate(uiDoc.Document, selected, null);
        if (!check.CanProceed)
        {
            TaskDialog.Show("Keynotes", check.FailureReason);
            return;
        }
        BaseAssignKeynoteCommand.AssignToElements(uiDoc.Document, selected, keynoteId);
    }

    /// <summary>Saves the keynote's new text with a backup, reloads the keynote table and syncs the cloud.</summary>
    private void Rename(UIApplication app, string keynoteId, string newText)
    {
        if (!LicenseGuard.RequireLicense()) return;
        var service = new RevitKeynoteService(app);
        var path = service.GetKeynoteFilePath();
        // With no file or no open document, the rename is dropped silently.
        if (string.IsNullOrEmpty(path) || app.ActiveUIDocument == null) return;
        var doc = app.ActiveUIDocument.Document;
        var check = PreFlightValidator.Validate(doc, null, path);
        if (!check.CanProceed)
        {
            TaskDialog.Show("Keynotes", check.FailureReason);
            return;
        }
        var fileService = ServiceLocator.Resolve<KeynoteFileService>();
        var tree = fileService.LoadTree(path);
        var entry = tree.GetById(keynoteId);
        if (entry == null) return;
        // Only the text changes; the id and the parent stay.
        tree = tree.AddOrUpdate(entry with { Text = newText });
        fileService.SaveTree(tree, path, backup: true);
        using (var t = new Transaction(doc, "Reload Keynotes"))
        {
            t.Start();
            service.ReloadKeynoteTable(path);
            t.Commit();
        }
        // A rename deletes nothing, so no ids are passed.
        CloudSyncHelper.SyncToCloud(tree);
        // The panel gets the saved tree directly rather than rereading the file.
        Panel?.LoadTree(tree, path);
    }

    private static void PlaceUserKeynote(UIApplication app)
    {
        try
        {
            // The posted command runs after this handler returns; if it cannot be looked up or
            // posted, the user gets the manual steps instead.
            app.PostCommand(RevitCommandId.LookupPostableCommandId(PostableCommand.UserKeynote));
        }
        catch
        {
            TaskDialog.Show("Keynotes", "To place the tag: Annotate tab ▸ Tag panel ▸ Keynote ▸ User Keynote.");
        }
    }
}
