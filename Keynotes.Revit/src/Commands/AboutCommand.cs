/*
 * Shows the add-in's version and licence status in a dialog. It does no licence check, so it still
 * works after the trial has expired.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Keynotes.Core.Interfaces;
using Keynotes.Core.Services;
using Keynotes.UI.App;

namespace Keynotes.Revit.Commands;

/// <summary>The add-in's name, version, and licence status; needs no licence.</summary>
[Transaction(TransactionMode.ReadOnly)]
public class AboutCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            var version = typeof(AboutCommand).Assembly.GetName().Version?.ToString(3);
            var status = LicenseGate.GetStatusDescription(ServiceLocator.Resolve<ISettingsProvider>().Load());
            TaskDialog.Show("About Smart Keynotes",
                $"Smart Keynotes for Revit\nVersion {version}\n\nLicence: {status}");
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // The error text goes back to Revit through message together with Result.Failed.
            message = ex.Message;
            return Result.Failed;
        }
    }
}
