/*
 * Lists the keynote IDs that the active model uses but the project's keynote file does not define.
 * Execute gets the file path from RevitKeynoteService, loads the file into a tree with
 * KeynoteFileService, checks each used ID against that tree, and reports the result in a dialog.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Keynotes.Core.Services;
using Keynotes.Revit.Services;
using Keynotes.UI.App;

namespace Keynotes.Revit.Commands;

/// <summary>
/// Missing Keynotes command. Finds keynotes used in the model but not defined in the keynote file.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class MissingKeynotesCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            var uiApp = commandData.Application;
            var revitService = new RevitKeynoteService(uiApp);

            var keynotePath = revitService.GetKeynoteFilePath();
            // An unset path or a file that no longer exists ends the command as Cancelled, before
            // any file is loaded.
            if (string.IsNullOrEmpty(keynotePath) || !File.Exists(keynotePath))
            {
                TaskDialog.Show("Keynotes", "No valid keynote file found.");
                return Result.Cancelled;
            }

            var fileService = ServiceLocator.Resolve<KeynoteFileService>();
            var tree = fileService.LoadTree(keynotePath);
            var usedIds = revitService.GetAllUsedKeynoteIds();

            // Missing IDs keep the order in which GetAllUsedKeynoteIds returns them.
            var missingIds = usedIds.Where(id => !tree.Contains(id)).ToList();

            if (missingIds.Count == 0)
            {
                TaskDialog.Show("Keynotes", "No missing keynotes found. All keynotes used in the model are defined in the file.");
            }
            else
            {
                // At most 50 IDs are listed. For example, 73 missing IDs show 50 lines followed by
                // "... and 23 more".
                var list = string.Join("\n", missingIds.Take(50));
                if (missingIds.Count > 50)
                    list += $"\n... and {missingIds.Count - 50} more";

                TaskDialog.Show("Missing Keynotes",
                    $"Found {missingIds.Count} keynote(s) used in the model but not defined in the file:\n\n{list}");
            }

            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            return Result.Failed;
        }
    }
}
