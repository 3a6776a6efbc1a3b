/*
 * Opens a modeless usage inspector and keeps one at a time through a static field, as the QA
 * report does, but without a license check. The keynote tree and the used IDs are loaded directly
 * in Execute to fill the list. Select, zoom and per-keynote usage queries then run later through
 * the event bridge. Usage results go back to the view model on the WPF dispatcher.
 */
using System;
using System.IO;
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
public class UsageInspectorCommand : IExternalCommand
{
    /// <summary>
    /// Non-null only while a window from this command exists; the Closed handler resets it.
    /// </summary>
    private static UsageInspectorWindow? _window;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            // If window already open, bring to front
            if (_window is not null && _window.IsLoaded)
            {
                _window.Activate();
                return Result.Succeeded;
            }

            var uiApp = commandData.Application;
            var keynoteService = new RevitKeynoteService(uiApp);
            // Its return value is not used; the path check below decides whether the command goes
            // on.
            CloudSyncHelper.TryAutoConnectCloudProject(uiApp);
            var keynoteFilePath = keynoteService.GetKeynoteFilePath();

            if (string.IsNullOrEmpty(keynoteFilePath) || !File.Exists(keynoteFilePath))
            {
                TaskDialog.Show("Keynotes", "No keynote file found. Please set up keynotes first.");
                return Result.Cancelled;
            }

            // Load the keynote tree for text lookups
            var fileService = ServiceLocator.Resolve<KeynoteFileService>();
            // This tree is captured by the usage callback, so keynote text reflects the file as it
            // was when the window opened.
            var tree = fileService.LoadTree(keynoteFilePath);

            // Get all keynote IDs that have usage
            var usedKeynoteIds = keynoteService.GetAllUsedKeynoteIds();

            // Create the ViewModel with Revit event bridge callbacks
            var vm = new UsageInspectorViewModel();
            // Callbacks are passed in order: select in model, zoom to elements, keynote selection
            // changed.
            vm.Initialize(
                // Select in Model callback
                ids =>
                {
                    // Every callback is skipped through `?.` when EventBridge is null.
                    KeynotesApplication.EventBridge?.RunAsync(app =>
                    {
                        var svc = new RevitKeynoteService(app);
                        svc.SelectElements(ids);
                    });
                },
                // Zoom to Element callback
                ids =>
                {
                    KeynotesApplication.EventBridge?.RunAsync(app =>
                    {
                        var svc = new RevitKeynoteService(app);
                        svc.ZoomToElements(ids);
                    });
                },
                // Keynote selection changed → query usage
                keynoteId =>
                {
                    KeynotesApplication.EventBridge?.RunAsync(app =>
                    {
                        var svc = new RevitKeynoteService(app);
                        // Element records are queried fresh on each selection, unlike the tree
                        // captured at open time.
                        var records = svc.FindElementsWithKeynote(keynoteId);
                        var entry = tree.GetById(keynoteId);
                        // An ID used in the model but absent from the file yields an entry of
                        // null, so its usage is still listed, with empty text.
                        var text = entry?.Text ?? "";

                        // LoadUsage updates bound data on the UI thread; when Application.Current
                        // is null the result is dropped.
                        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                        {
                            vm.LoadUsage(keynoteId, text, records);
                        });
                    });
                });

            // Populate the keynote list
            vm.PopulateKeynoteList(tree, usedKeynoteIds);

            // Show modeless window
            _window = new UsageInspectorWindow
            {
                DataContext = vm
            };
            // Lets the next Execute build a new window after this one closes.
            _window.Closed += (_, _) => _window = null;
            _window.Show();

            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // Revit shows this message to the user when Failed is returned.
            message = ex.Message;
            return Result.Failed;
        }
    }
}
