/*
 * Purges the keynotes that no element, type or material uses from the project's keynote file.
 * Purge loads the file, counts usages with KeynoteUsageScanner, lists the candidates and asks for
 * confirmation. It then runs PreFlightValidator, writes the smaller tree with a backup, reloads
 * Revit's keynote table inside a transaction, syncs to the cloud and refreshes the browser. The
 * licence is checked in Execute; Purge itself does no licence check.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Keynotes.Core.Models;
using Keynotes.Core.Services;
using Keynotes.Revit.App;
using Keynotes.Revit.Services;
using Keynotes.UI.App;

namespace Keynotes.Revit.Commands;

/// <summary>
/// Removes the keynotes that no element, type or material uses, after listing them and asking. A
/// group is kept while it holds a used keynote.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class PurgeUnusedCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            if (!LicenseGuard.RequireLicense()) return Result.Cancelled;
            return Purge(commandData.Application, out _);
        }
        catch (Exception ex)
        {
            message = ex.Message;
            return Result.Failed;
        }
    }

    /// <summary>The purge after the licence check; removedIds are the ids taken out of the file.</summary>
    internal static Result Purge(UIApplication uiApp, out IReadOnlyList<string> removedIds)
    {
        // An out parameter must be set on every return path, including the early cancels below.
        removedIds = Array.Empty<string>();
        CloudSyncHelper.TryAutoConnectCloudProject(uiApp);
        var keynoteService = new RevitKeynoteService(uiApp);
        var path = keynoteService.GetKeynoteFilePath();
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            TaskDialog.Show("Keynotes", "No valid keynote file found for this project.\nUse 'Generate Project Keynotes' to create one.");
            return Result.Cancelled;
        }

        var doc = uiApp.ActiveUIDocument!.Document;
        var fileService = ServiceLocator.Resolve<KeynoteFileService>();
        var tree = fileService.LoadTree(path);
        var unused = FindUnused(tree, KeynoteUsageScanner.CountAllUsages(doc));
        if (unused.Count == 0)
        {
            TaskDialog.Show("Purge Unused", "No unused keynotes found. Every keynote in the file is used in the model.");
            return Result.Succeeded;
        }

        // At most 50 ids are listed; with 73 unused ids the dialog shows 50 lines followed by '...
        // and 23 more'.
        var list = string.Join("\n", unused.Take(50)) + (unused.Count > 50 ? $"\n... and {unused.Count - 50} more" : "");
        var confirm = new TaskDialog("Purge Unused")
        {
            MainInstruction = $"Remove {unused.Count} unused keynote(s) from the keynote file?",
            MainContent = list,
            CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No
        };
        if (confirm.Show() != TaskDialogResult.Yes) return Result.Cancelled;

        // Validation runs after the user confirms but before the file is written, so a failure
        // leaves the file as it was.
        var check = PreFlightValidator.Validate(doc, null, path);
        if (!check.CanProceed)
        {
            TaskDialog.Show("Purge Unused", check.FailureReason);
            return Result.Cancelled;
        }

        tree = tree.Remove(unused);
        // backup: true makes the file service copy the existing file aside before it is
        // overwritten.
        fileService.SaveTree(tree, path, backup: true);
        // Reloading the keynote table changes the document, so it needs a transaction that the
        // command starts itself, because it runs in TransactionMode.Manual.
        using (var t = new Transaction(doc, "Reload Keynotes"))
        {
            t.Start();
            keynoteService.ReloadKeynoteTable(path);
            t.Commit();
        }
        CloudSyncHelper.SyncToCloud(tree, unused);
        KeynotesApplication.RaiseBrowserRefresh();
        removedIds = unused;
        TaskDialog.Show("Purge Unused", $"Removed {unused.Count} unused keynote(s). A backup of the file was kept.");
        return Result.Succeeded;
    }

    /// <summary>Entries that are not used and hold no used keynote, in file order.</summary>
    private static IReadOnlyList<string> FindUnused(KeynoteTree tree, IReadOnlyDictionary<string, int> usage)
    {
        var kept = new HashSet<string>();
        // Walks up from each used entry through its parents, marking each as kept. The walk stops
        // at a top group, at a parent missing from the file, or at an id already kept, because Add
        // then returns false. For example, a used C under B under A keeps C, B and A, and a second
        // used child of B stops at B.
        foreach (var entry in tree.AllEntries.Where(e => usage.TryGetValue(e.Id, out var n) && n > 0))
            for (var e = entry; e != null && kept.Add(e.Id); e = e.ParentId == null ? null : tree.GetById(e.ParentId)) { }
        // Distinct drops repeated keys, so each id is removed and counted once.
        return tree.AllEntries.Select(e => e.Id).Where(id => !kept.Contains(id)).Distinct().ToList();
    }
}
