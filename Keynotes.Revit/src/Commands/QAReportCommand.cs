/*
 * Opens a modeless QA report window after a license check, and keeps at most one such window open
 * at a time through a static field that the window's Closed handler clears. Before building
 * anything it tries a cloud auto-connect, reads the project's keynote file path and cancels if
 * that file is missing. The view model receives a zoom callback and a refresh callback. Both
 * callbacks, like the initial run, queue their Revit work on KeynotesApplication.EventBridge and
 * hand results back to the WPF dispatcher before touching the view model.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Keynotes.Core.Services;
using Keynotes.Revit.App;
using Keynotes.Revit.Services;
using Keynotes.UI.App;
using Keynotes.UI.ViewModels;
using Keynotes.UI.Views;

namespace Keynotes.Revit.Commands;

[Transaction(TransactionMode.Manual)]
public class QAReportCommand : IExternalCommand
{
    /// <summary>
    /// Shared by every invocation and non-null only while a window from this command exists, so a
    /// second click can find the open window.
    /// </summary>
    private static QAReportWindow? _window;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            if (!LicenseGuard.RequireLicense())
                return Result.Cancelled;

            // If window already open, bring to front
            if (_window is not null && _window.IsLoaded)
            {
                // Reusing the open window starts no new check run; the license check above still
                // applies to every click.
                _window.Activate();
                return Result.Succeeded;
            }

            var uiApp = commandData.Application;
            var keynoteService = new RevitKeynoteService(uiApp);
            // Its return value is not used, so the path lookup and file test below run whether or
            // not it connects.
            CloudSyncHelper.TryAutoConnectCloudProject(uiApp);
            var keynoteFilePath = keynoteService.GetKeynoteFilePath();

            // A null, empty or stale path cancels before a window exists, so nothing needs
            // cleaning up.
            if (string.IsNullOrEmpty(keynoteFilePath) || !File.Exists(keynoteFilePath))
            {
                TaskDialog.Show("Keynotes", "No keynote file found. Please set up keynotes first.");
                return Result.Cancelled;
            }

            // Create the ViewModel
            var vm = new QAReportViewModel();
            vm.Initialize(
                // Zoom callback: keynote ID → select elements using it
                keynoteId =>
                {
                    // When EventBridge is null the `?.` skips the call and the zoom does nothing;
                    // when no element uses the ID, the current selection is left as it was.
                    KeynotesApplication.EventBridge?.RunAsync(app =>
                    {
                        var svc = new RevitKeynoteService(app);
                        var records = svc.FindElementsWithKeynote(keynoteId);
                        if (records.Count > 0)
                        {
                            var ids = records.Select(r => r.ElementId).ToList();
                            svc.SelectElements(ids);
                        }
                    });
                },
                // Refresh callback: re-run all checks
                () => RunQAChecks(vm, keynoteFilePath));

            // Show modeless window
            _window = new QAReportWindow
            {
                DataContext = vm
            };
            // Clearing the field lets the next Execute build a fresh window rather than trying to
            // activate a closed one.
            _window.Closed += (_, _) => _window = null;
            _window.Show();

            // Run checks through the event bridge
            RunQAChecks(vm, keynoteFilePath);

            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            return Result.Failed;
        }
    }

    /// <summary>
    /// Runs QA checks against Revit data on the event bridge, then
    /// updates the ViewModel on the UI thread.
    /// </summary>
    private static void RunQAChecks(QAReportViewModel vm, string keynoteFilePath)
    {
        // The tree and the used IDs are both reloaded on every run, so a refresh sees edits to the
        // file and to the model.
        KeynotesApplication.EventBridge?.RunAsync(app =>
        {
            var svc = new RevitKeynoteService(app);
            var fileService = ServiceLocator.Resolve<KeynoteFileService>();
            var tree = fileService.LoadTree(keynoteFilePath);
            var usedKeynoteIds = svc.GetAllUsedKeynoteIds();

            var qaSvc = new QAService(new CleanupService());
            var issues = qaSvc.RunAllChecks(tree, usedKeynoteIds);

            // LoadResults updates bound data and so runs on the UI thread; when
            // Application.Current is null the results are dropped.
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                vm.LoadResults(issues);
            });
        });
    }
}
