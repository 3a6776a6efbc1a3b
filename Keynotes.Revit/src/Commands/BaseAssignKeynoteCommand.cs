/*
 * Runs a Revit command that lets the user pick or create a keynote in the keynote manager window.
 * Depending on the subclass's Target, it then writes that keynote to elements or materials, or
 * starts User Keynote tag placement. Execute checks the licence and the selection, finds the
 * project's keynote file, and builds a new view model that syncs to the cloud on save. It loads
 * the file into that view model and shows the picker. After a pick it saves pending changes,
 * reloads Revit's keynote table and dispatches. The static assignment helpers are shared with the
 * AI command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Keynotes.Core.Interfaces;
using Keynotes.Core.Models;
using Keynotes.Core.Services;
using Keynotes.Revit.Services;
using Keynotes.UI.App;
using Keynotes.UI.ViewModels;
using Keynotes.UI.Views;

namespace Keynotes.Revit.Commands;

public abstract class BaseAssignKeynoteCommand : IExternalCommand
{
    protected abstract KeynoteAssignTarget Target { get; }

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            // License gate
            if (!Keynotes.Revit.Services.LicenseGuard.RequireLicense())
                return Result.Cancelled;
            UIDocument uiDoc = commandData.Application.ActiveUIDocument;
            Document doc = uiDoc.Document;

            // Pick or use selected elements
            var selectedIds = new List<ElementId>(uiDoc.Selection.GetElementIds());
            // Only the Element and Material targets need elements; User proceeds with an empty
            // selection.
            if (Target != KeynoteAssignTarget.User && selectedIds.Count == 0)
            {
                try
                {
                    selectedIds = uiDoc.Selection.PickObjects(
                        ObjectType.Element,
                        "Select elements to assign keynotes, then press Finish")
                        .Select(r => r.ElementId)
                        .ToList();
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }

                if (selectedIds.Count == 0)
                {
                    TaskDialog.Show("Keynotes", "No elements selected.");
                    return Result.Cancelled;
                }
            }

            // Use local RevitKeynoteService directly — bypass ServiceLocator stale instance
            // ServiceLocator holds the startup instance while project path changes per project
            var keynoteService = new RevitKeynoteService(commandData.Application);

            // Auto-connect to cloud if project is linked
            Keynotes.Revit.Services.CloudSyncHelper.TryAutoConnectCloudProject(commandData.Application);
            string keynoteFilePath = keynoteService.GetKeynoteFilePath();
            if (string.IsNullOrEmpty(keynoteFilePath) || !System.IO.File.Exists(keynoteFilePath))
            {
                TaskDialog.Show("Keynotes", "No valid keynote file found for this project.\nUse 'Generate Project Keynotes' to create one.");
                return Result.Cancelled;
            }
            App.KeynotesApplication.InitializeProjectDatabase(keynoteFilePath);

            // Resolve services
            var fileService = ServiceLocator.Resolve<KeynoteFileService>();
            var keynoteRepository = ServiceLocator.Resolve<IKeynoteRepository>();
            var backupService = ServiceLocator.Resolve<IBackupService>();

            // Build a completely fresh ViewModel — no reliance on the cached KeynoteFileService
            var freshVm = new KeynoteManagerViewModel(fileService,
                keynoteRepository, backupService);
            // Every save the view model raises, including the one triggered after picking, passes
            // the tree and the deleted IDs to cloud sync.
            freshVm.Saved += (tree, deletedIds) => CloudSyncHelper.SyncToCloud(tree, deletedIds);

            var dialog = new KeynoteManagerWindow();
            dialog.DataContext = freshVm;

            string promptLabel = Target switch
            {
                KeynoteAssignTarget.Element => $"Select a keynote to assign to {selectedIds.Count} element(s)",
                KeynoteAssignTarget.User => "Select or create a keynote for user keynote tagging",
                KeynoteAssignTarget.Material => $"Select a keynote to assign to materials on {selectedIds.Count} element(s)",
                _ => "Select a keynote"
            };

            // The window is switched into picker mode before LoadCommand runs with the file path,
            // and only then shown modally.
            dialog.ConfigureAsPickerDialog(freshVm, promptLabel);

            freshVm.LoadCommand.Execute(keynoteFilePath);

            var result = dialog.ShowDialog();
            // Closing without a pick, or a dialog result other than true, cancels before anything
            // is saved or assigned.
            if (result != true || freshVm.PickedKeynoteId == null)
                return Result.Cancelled;

            string keynoteId = freshVm.PickedKeynoteId;

            // Save any new imported keynotes immediately — user should never need to click Save
            if (freshVm.SaveCommand.CanExecute(null))
                freshVm.SaveCommand.Execute(null);

            // Reload keynote table into Revit before assigning parameters
            // so Revit's internal cache is fresh and will render the tag
            try
            {
                using (var reloadTx = new Transaction(doc, "Reload Keynotes"))
                {
                    reloadTx.Start();
                    keynoteService.ReloadKeynoteTable(null);
                    reloadTx.Commit();
                }
            }
            catch (Exception) { }

            // Assign based on mode
            return Target switch
            {
                KeynoteAssignTarget.Element => AssignToElements(doc, selectedIds, keynoteId),
                KeynoteAssignTarget.User => HandleUserKeynote(keynoteId, commandData.Application),
                KeynoteAssignTarget.Material => AssignToMaterials(doc, selectedIds, keynoteId),
                _ => Result.Cancelled
            };
        }
        catch (Exception ex)
        {
            message = ex.Message;
            return Result.Failed;
        }
    }

    /// <summary>
    /// All writes share one transaction. The count includes only elements for which SetKeynoteParam
    /// found a writable parameter, and the result is Succeeded even when the count is 0. When the
    /// fallback writes to a type, each selected instance of that type still adds one to the count.
    /// </summary>
    internal static Result AssignToElements(Document doc, IList<ElementId> selected, string keynoteId)
    {
        int count = 0;
        using (var tx = new Transaction(doc, "Assign Element Keynote"))
        {
            tx.Start();
            foreach (ElementId id in selected)
            {
                var element = doc.GetElement(id);
                if (element != null && SetKeynoteParam(element, keynoteId))
                    count++;
            }
            tx.Commit();
        }
        TaskDialog.Show("Keynotes", $"Assigned keynote '{keynoteId}' to {count} element(s).");
        return Result.Succeeded;
    }

    /// <summary>
    /// Must run inside an open transaction. It sets the first writable parameter in this order and
    /// returns true: KEYNOTE_PARAM on a type or material, otherwise ALL_MODEL_KEYNOTE on the
    /// instance, otherwise KEYNOTE_PARAM on the instance's type. Writing the type changes every
    /// instance of that type. Types and materials never fall through to the instance checks, and
    /// false means nothing was written.
    /// </summary>
    internal static bool SetKeynoteParam(Element element, string keynoteId)
    {
        // Types and Materials always use TYPE_KEYNOTE as their declared parameter — check that first
        if (element is ElementType or Material)
        {
            var prop = element.get_Parameter(BuiltInParameter.KEYNOTE_PARAM);
            if (prop != null && !prop.IsReadOnly)
            {
                prop.Set(keynoteId);
                return true;
            }
            return false;
        }

        // Instances: prefer ALL_MODEL_KEYNOTE so Revit's keynote tag picks it up directly
        var allModelKeynoteProp = element.get_Parameter(BuiltInParameter.ALL_MODEL_KEYNOTE);
        if (allModelKeynoteProp != null && !allModelKeynoteProp.IsReadOnly)
        {
            allModelKeynoteProp.Set(keynoteId);
            return true;
        }

        // Fallback: write to the element's type
        var doc = element.Document;
        var elementType = doc.GetElement(element.GetTypeId());
        if (elementType != null)
        {
            var typeKeynoteProp = elementType.get_Parameter(BuiltInParameter.KEYNOTE_PARAM);
            if (typeKeynoteProp != null && !typeKeynoteProp.IsReadOnly)
            {
                typeKeynoteProp.Set(keynoteId);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// PostCommand only queues the native User Keynote command, which Revit runs after this command
    /// returns. If looking it up or posting it throws, a dialog gives the manual path instead. The
    /// result is Succeeded either way.
    /// </summary>
    private static Result HandleUserKeynote(string keynoteId, UIApplication uiApp)
    {
        // User keynotes are tag-only — cannot be assigned as a parameter.
        // Activate the native Keynote Tag command so the user just clicks where to place it.
        try
        {
            var postableCmd = RevitCommandId.LookupPostableCommandId(PostableCommand.UserKeynote);
            uiApp.PostCommand(postableCmd);
        }
        catch
        {
            TaskDialog.Show("Keynotes",
                $"Keynote '{keynoteId}' saved.\n\n" +
                "To place the tag:\n" +
                "Annotate tab ▸ Tag panel ▸ Keynote ▸ User Keynote\n\n" +
                $"Select '{keynoteId}' from the list and place the tag.");
        }
        return Result.Succeeded;
    }

    /// <summary>
    /// Gathers each element's non-paint materials and sets KEYNOTE_PARAM once per material. The set
    /// records only materials actually written, so a material shared by several elements is written
    /// once and the reported count is of distinct materials. Read-only parameters and IDs that are
    /// not materials are skipped. The dialog appears after commit, and the result is Succeeded even
    /// when nothing was written.
    /// </summary>
    internal static Result AssignToMaterials(Document doc, IList<ElementId> selected, string keynoteId)
    {
        using (var tx = new Transaction(doc, "Assign Material Keynote"))
        {
            tx.Start();
            var materials = new HashSet<ElementId>();

            foreach (ElementId id in selected)
            {
                var element = doc.GetElement(id);
                if (element == null) continue;

                foreach (ElementId matId in element.GetMaterialIds(false))
                {
                    if (materials.Contains(matId)) continue;

                    var material = doc.GetElement(matId) as Material;
                    var prop = material?.get_Parameter(BuiltInParameter.KEYNOTE_PARAM);
                    if (prop != null && !prop.IsReadOnly)
                    {
                        prop.Set(keynoteId);
                        materials.Add(matId);
                    }
                }
            }

            tx.Commit();

            if (materials.Count == 0)
                TaskDialog.Show("Keynotes", "No materials found on the selected elements, or material keynotes are read-only.");
            else
                TaskDialog.Show("Keynotes", $"Assigned keynote '{keynoteId}' to {materials.Count} material(s).");
        }

        return Result.Succeeded;
    }
}
