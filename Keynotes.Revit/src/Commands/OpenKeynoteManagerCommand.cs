/*
 * Opens the modeless Keynote Manager after a licence check and keeps one window at a time in the
 * static _window field. A later call reuses the loaded window, selecting the given keynote if
 * there is one. A new window is built only after the cloud project auto-connect, a check that the
 * keynote file exists, and project database setup for that file. Its Saved event pushes the saved
 * tree and the deleted ids to the cloud project and then refreshes the browser.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Keynotes.Core.Interfaces;
using Keynotes.Core.Services;
using Keynotes.Revit.App;
using Keynotes.Revit.Services;
using Keynotes.UI.App;
using Keynotes.UI.ViewModels;
using Keynotes.UI.Views;

namespace Keynotes.Revit.Commands;

/// <summary>
/// Opens the Keynote Manager on the project's keynote file, modeless and one at a time. After a
/// save the cloud project is synced and the browser refreshed.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class OpenKeynoteManagerCommand : IExternalCommand
{
    /// <summary>
    /// The Closed handler and CloseIfOpen both clear this field; a window that is set but no longer
    /// loaded is also replaced.
    /// </summary>
    private static KeynoteManagerWindow? _window;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            return Open(commandData.Application, null);
        }
        catch (Exception ex)
        {
            message = ex.Message;
            return Result.Failed;
        }
    }

    /// <summary>Opens the manager, or brings the open one to front, with the keynote selected.</summary>
    internal static Result Open(UIApplication uiApp, string? keynoteId)
    {
        if (!LicenseGuard.RequireLicense()) return Result.Cancelled;

        if (_window is not null && _window.IsLoaded)
        {
            if (keynoteId != null && _window.DataContext is KeynoteManagerViewModel open) open.SelectedKeynoteId = keynoteId;
            _window.Activate();
            return Result.Succeeded;
        }

        CloudSyncHelper.TryAutoConnectCloudProject(uiApp);
        var keynoteFilePath = new RevitKeynoteService(uiApp).GetKeynoteFilePath();
        // The file must exist on disk as well as be named, because LoadCommand reads it right
        // away.
        if (string.IsNullOrEmpty(keynoteFilePath) || !File.Exists(keynoteFilePath))
        {
            TaskDialog.Show("Keynotes", "No valid keynote file found for this project.\nUse 'Generate Project Keynotes' to create one.");
            return Result.Cancelled;
        }
        // The database is set up for this file before the view model takes IKeynoteRepository from
        // the service locator.
        KeynotesApplication.InitializeProjectDatabase(keynoteFilePath);

        var vm = new KeynoteManagerViewModel(ServiceLocator.Resolve<KeynoteFileService>(),
            ServiceLocator.Resolve<IKeynoteRepository>(), ServiceLocator.Resolve<IBackupService>());
        vm.Saved += (tree, deletedIds) =>
        {
            CloudSyncHelper.SyncToCloud(tree, deletedIds);
            KeynotesApplication.RaiseBrowserRefresh();
        };
        vm.LoadCommand.Execute(keynoteFilePath);
        if (keynoteId != null) vm.SelectedKeynoteId = keynoteId;

        _window = new KeynoteManagerWindow { DataContext = vm };
        _window.Closed += (_, _) => _window = null;
        _window.Show();
        return Result.Succeeded;
    }

    /// <summary>Closes the open manager, if any.</summary>
    public static void CloseIfOpen()
    {
        // The field is cleared before Close is called, so a re-entrant Open during closing sees no
        // window and builds a new one.
        var window = _window;
        _window = null;
        window?.Close();
    }
}
