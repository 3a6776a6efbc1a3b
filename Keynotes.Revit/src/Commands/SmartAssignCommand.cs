/*
 * Writes one chosen keynote ID into the keynote parameter of every currently selected element,
 * inside a single transaction. The command passes a license check, a non-empty selection and an
 * existing keynote file before it loads the tree and shows the modal picker. Elements that cannot
 * be found or that lack the parameter are skipped and left out of the reported count.
 */
using System;
using System.IO;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Keynotes.Core.Services;
using Keynotes.Revit.Services;
using Keynotes.UI.App;
using Keynotes.UI.ViewModels;
using Keynotes.UI.Views;

namespace Keynotes.Revit.Commands;

[Transaction(TransactionMode.Manual)]
public class SmartAssignCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            if (!LicenseGuard.RequireLicense())
                return Result.Cancelled;

            var uiDoc = commandData.Application.ActiveUIDocument;
            // The selection is read before the dialog opens, so only these IDs are written, even
            // if the selection changes meanwhile.
            var selection = uiDoc.Selection.GetElementIds();

            if (selection.Count == 0)
            {
                TaskDialog.Show("Keynotes", "Please select one or more elements first.");
                return Result.Cancelled;
            }

            var keynoteService = new Keynotes.Revit.Services.RevitKeynoteService(commandData.Application);
            var keynoteFilePath = keynoteService.GetKeynoteFilePath();

            if (string.IsNullOrEmpty(keynoteFilePath) || !File.Exists(keynoteFilePath))
            {
                TaskDialog.Show("Keynotes", "No valid keynote file found for this project.");
                return Result.Cancelled;
            }

            var fileService = ServiceLocator.Resolve<KeynoteFileService>();
            var tree = fileService.LoadTree(keynoteFilePath);

            // Show the Assign dialog
            var vm = new SmartAssignViewModel();
            // Only the selection count reaches the view model; the element IDs stay in this
            // method.
            vm.Initialize(tree, selection.Count, null);
            var dialog = new SmartAssignDialog { DataContext = vm };

            // Cancelling or choosing nothing returns Succeeded and never starts the transaction,
            // so the model is untouched.
            if (dialog.ShowDialog() != true || vm.SelectedKeynoteId is null)
            {
                return Result.Succeeded;
            }

            var keynoteId = vm.SelectedKeynoteId;

            // Apply keynote to selected elements
            using var trans = new Transaction(uiDoc.Document, "Assign Keynote");
            // All writes share this one transaction; disposing it uncommitted, as happens when an
            // exception skips Commit, rolls the writes back.
            trans.Start();
            var assigned = 0;
            foreach (var elId in selection)
            {
                var element = uiDoc.Document.GetElement(elId);
                if (element is null) continue;

                // Element types and other elements both carry their keynote in KEYNOTE_PARAM, the
                // parameter the usage scans read.
                var keynoteParam = element.get_Parameter(BuiltInParameter.KEYNOTE_PARAM);
                if (keynoteParam is null) continue;

                keynoteParam.Set(keynoteId);
                // For example, 5 selected elements of which 2 lack the parameter give a reported
                // count of 3.
                assigned++;
            }

            trans.Commit();

            TaskDialog.Show("Keynotes", $"Assigned keynote '{keynoteId}' to {assigned} element(s).");

            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            return Result.Failed;
        }
    }
}
