/*
 * Copies the stored settings into editable properties when built. Save writes them back over a
 * freshly loaded settings object, so stored settings this view model does not expose keep their
 * values. Save never writes the licence key; only ActivateAsync sends it, trimmed, to LicenseGate,
 * which works through the same provider. SaveCommand saves and then asks the view to close with
 * true, and ActivateCommand runs activation from an async lambda.
 */
using Keynotes.Core.Interfaces;
using Keynotes.Core.Services;
using Keynotes.UI.Helpers;

namespace Keynotes.UI.ViewModels;

/// <summary>
/// Edits the settings the services read. The licence key is kept only once the proxy activates
/// it.
/// </summary>
public sealed class SettingsViewModel : ViewModelBase
{
    private readonly ISettingsProvider _provider;
    private string? _licenseStatus;

    public SettingsViewModel(ISettingsProvider provider)
    {
        _provider = provider;
        var s = provider.Load();
        OfficeStandardPath = s.OfficeStandardPath;
        AIAssistEnabled = s.AIAssistEnabled;
        OpenAIModel = s.OpenAIModel;
        MaxTokensPerRequest = s.MaxTokensPerRequest;
        ProxyUrl = s.ProxyUrl;
        LicenseKey = s.LicenseKey;
        AutoBackupBeforeEdit = s.AutoBackupBeforeEdit;
        DefaultKeynoteFileName = s.DefaultKeynoteFileName;
        SearchDebounceMs = s.SearchDebounceMs;
        // The status line starts from the stored settings and afterwards changes only through
        // ActivateAsync.
        _licenseStatus = LicenseGate.GetStatusDescription(s);
        SaveCommand = new RelayCommand(_ =>
        {
            Save();
            Close(true);
        });
        ActivateCommand = new RelayCommand(async _ => await ActivateAsync());
    }

    public RelayCommand SaveCommand { get; }
    public RelayCommand ActivateCommand { get; }

    public string? OfficeStandardPath { get; set; }
    public bool AIAssistEnabled { get; set; }
    public string OpenAIModel { get; set; }
    public int MaxTokensPerRequest { get; set; }
    public string? ProxyUrl { get; set; }
    public string? LicenseKey { get; set; }
    public bool AutoBackupBeforeEdit { get; set; }
    public string DefaultKeynoteFileName { get; set; }
    public int SearchDebounceMs { get; set; }
    public string? LicenseStatus { get => _licenseStatus; private set => SetField(ref _licenseStatus, value); }

    public void Save()
    {
        // Settings are loaded again here instead of reusing the object read in the constructor, so
        // values changed in the store since then and not set below are kept.
        var s = _provider.Load();
        s.OfficeStandardPath = OfficeStandardPath;
        s.AIAssistEnabled = AIAssistEnabled;
        s.OpenAIModel = OpenAIModel;
        s.MaxTokensPerRequest = MaxTokensPerRequest;
        s.ProxyUrl = ProxyUrl;
        s.AutoBackupBeforeEdit = AutoBackupBeforeEdit;
        s.DefaultKeynoteFileName = DefaultKeynoteFileName;
        s.SearchDebounceMs = SearchDebounceMs;
        _provider.Save(s);
    }

    /// <summary>Saves the other settings, then has the proxy activate the key.</summary>
    public async Task ActivateAsync()
    {
        if (string.IsNullOrWhiteSpace(LicenseKey))
        {
            LicenseStatus = "Enter a licence key.";
            return;
        }
        // The other edits are stored before the activation call, and the gate's outcome is then
        // read back with a new Load.
        Save();
        var (_, message) = await LicenseGate.ActivateAsync(_provider, LicenseKey.Trim());
        // The gate's message is followed by the status description of the freshly loaded settings,
        // so a refused key still shows the current stored status.
        LicenseStatus = $"{message} {LicenseGate.GetStatusDescription(_provider.Load())}";
    }
}
