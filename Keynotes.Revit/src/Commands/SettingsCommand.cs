/*
 * Opens the settings dialog modally over a view model built from the resolved ISettingsProvider,
 * with no license check.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Keynotes.UI.App;
using Keynotes.UI.ViewModels;
using Keynotes.UI.Views;

namespace Keynotes.Revit.Commands;

[Transaction(TransactionMode.Manual)]
public class SettingsCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            var vm = new SettingsViewModel(ServiceLocator.Resolve<Keynotes.Core.Interfaces.ISettingsProvider>());
            var dialog = new SettingsDialog { DataContext = vm };
            // The dialog result is ignored, so closing with OK or Cancel both return Succeeded.
            dialog.ShowDialog();
            return Result.Succeeded;
        }
        catch (System.Exception ex)
        {
            message = ex.Message;
            return Result.Failed;
        }
    }
}
