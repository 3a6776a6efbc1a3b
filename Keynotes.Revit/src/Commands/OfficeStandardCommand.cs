/*
 * Compares the project's keynote file with the office standard file and shows the change counts in
 * a dialog. After the license check and two path checks, Execute loads the project file into a
 * tree and gives it, with its path, to OfficeStandardViewModel. It then runs the view model's
 * compare command with the office standard path and reads the added, removed, modified and
 * unchanged counts back from the view model.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Keynotes.Core.Interfaces;
using Keynotes.Core.Services;
using Keynotes.Revit.Services;
using Keynotes.UI.App;
using Keynotes.UI.ViewModels;

namespace Keynotes.Revit.Commands;

/// <summary>
/// Office Standard Comparison command. Opens the comparison UI.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class OfficeStandardCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            // License check
            if (!LicenseGuard.RequireLicense()) return Result.Cancelled;

            var settingsProvider = ServiceLocator.Resolve<ISettingsProvider>();
            var settings = settingsProvider.Load();

            // Both paths are checked before any service is resolved, so a missing setting or file
            // cancels without loading anything.
            if (string.IsNullOrEmpty(settings.OfficeStandardPath))
            {
                TaskDialog.Show("Keynotes", "Office standard path not configured. Please set it in Settings.");
                return Result.Cancelled;
            }

            var uiApp = commandData.Application;
            var revitService = new RevitKeynoteService(uiApp);
            var keynotePath = revitService.GetKeynoteFilePath();

            if (string.IsNullOrEmpty(keynotePath) || !File.Exists(keynotePath))
            {
                TaskDialog.Show("Keynotes", "No valid project keynote file found.");
                return Result.Cancelled;
            }

            var fileService = ServiceLocator.Resolve<KeynoteFileService>();
            var mergeService = ServiceLocator.Resolve<MergeService>();

            var projectTree = fileService.LoadTree(keynotePath);
            var viewModel = new OfficeStandardViewModel(fileService, mergeService);
            viewModel.SetProjectData(projectTree, keynotePath);

            // The view model is used without showing any window, and its counts are read as soon
            // as Execute returns.
            viewModel.CompareCommand.Execute(settings.OfficeStandardPath);

            TaskDialog.Show("Office Standard Comparison",
                $"Added: {viewModel.AddedCount}\nRemoved: {viewModel.RemovedCount}\nModified: {viewModel.ModifiedCount}\nUnchanged: {viewModel.UnchangedCount}");

            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // Exceptions, including any thrown during the comparison, go back to Revit as the
            // failure message.
            message = ex.Message;
            return Result.Failed;
        }
    }
}
