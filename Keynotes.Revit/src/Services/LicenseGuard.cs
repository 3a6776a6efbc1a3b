#nullable enable
using System.Windows;
using Keynotes.Core.Interfaces;
using Keynotes.Core.Models;
using Keynotes.Core.Services;
using Keynotes.UI.App;
using Keynotes.UI.ViewModels;
using Keynotes.UI.Views;

namespace Keynotes.Revit.Services;

/// <summary>
/// Licence gate for destructive Revit operations.
/// When not licensed, shows a prompt with an option to open Settings to enter a key.
/// </summary>
public static class LicenseGuard
{
    /// <summary>
    /// Returns true if the user may proceed with a destructive operation.
    /// </summary>
    public static bool RequireLicense()
    {
        // With no settings provider registered, the gate lets the operation through.
        if (!ServiceLocator.IsRegistered<ISettingsProvider>())
            return true;

        ISettingsProvider settingsProvider = ServiceLocator.Resolve<ISettingsProvider>();

        // The trial is started before the licence check on every call.
        LicenseGate.EnsureTrialStarted(settingsProvider);
        if (LicenseGate.IsLicensed(settingsProvider))
            return true;

        SettingsModel settings = settingsProvider.Load();

        // Show the prompt dialog
        LicensePromptDialog prompt = new(
            LicenseGate.GetStatusDescription(settings));
        // Modal. This blocks until the user closes the prompt.
        prompt.ShowDialog();

        if (prompt.OpenSettingsRequested)
        {
            // User clicked "Open Settings" — show the settings dialog
            SettingsViewModel viewModel = new SettingsViewModel(settingsProvider);
            SettingsDialog dialog = new SettingsDialog();
            dialog.DataContext = viewModel;
            // The dialog may save a new key. The re-check reloads the settings through the
            // provider.
            dialog.ShowDialog();

            // Re-check license after settings dialog closes
            return LicenseGate.IsLicensed(settingsProvider);
        }

        // User dismissed the prompt without opening settings
        return false;
    }
}
