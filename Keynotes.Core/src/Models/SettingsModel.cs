namespace Keynotes.Core.Models;

/// <summary>
/// User settings kept by the settings provider. AuthToken is the plain sign-in token in memory;
/// only EncryptedAuthToken is written to disk.
/// </summary>
public sealed class SettingsModel
{
    public string? OfficeStandardPath { get; set; }
    public bool AIAssistEnabled { get; set; } = true;
    public string OpenAIModel { get; set; } = "gpt-4o-mini";
    public int MaxTokensPerRequest { get; set; } = 500;
    public string? ProxyUrl { get; set; }
    public string? LicenseKey { get; set; }
    public string? AuthToken { get; set; }
    public string? EncryptedAuthToken { get; set; }
    public DateTime? AuthTokenExpiresAt { get; set; }
    public string DefaultKeynoteFileName { get; set; } = "keynotes";
    public bool AutoBackupBeforeEdit { get; set; } = true;
    public int SearchDebounceMs { get; set; } = 300;
    public DateTime? TrialStartDate { get; set; }
    public int? CloudProjectId { get; set; }
    public string? CloudCacheFilePath { get; set; }
}
