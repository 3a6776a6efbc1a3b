/*
 * Shows or hides the dockable Keynote Browser pane registered under
 * KeynoteBrowserPaneProvider.PaneId. A browser refresh is raised only when the pane goes from
 * hidden to shown.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Keynotes.Revit.App;

namespace Keynotes.Revit.Commands;

[Transaction(TransactionMode.Manual)]
public class ToggleKeynoteBrowserCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            var pane = commandData.Application.GetDockablePane(KeynoteBrowserPaneProvider.PaneId);

            if (pane is null)
            {
                // A missing pane returns Failed without setting message; the dialog is the only
                // feedback.
                TaskDialog.Show("Keynote Browser", "The Keynote Browser pane is not registered.\nPlease restart Revit.");
                return Result.Failed;
            }

            if (pane.IsShown())
            {
                pane.Hide();
            }
            else
            {
                // Refreshing only on show means a hidden pane is not reloaded, and it gets current
                // data each time it reappears.
                pane.Show();
                // Refresh the browser contents.
                KeynotesApplication.RaiseBrowserRefresh();
            }

            return Result.Succeeded;
        }
        catch (System.Exception ex)
        {
            message = ex.Message;
            return Result.Failed;
        }
    }
}
