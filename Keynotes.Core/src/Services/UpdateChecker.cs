using System.Net.Http.Json;
using Keynotes.Core.Interfaces;
using Keynotes.Core.Models;

namespace Keynotes.Core.Services;

/// <summary>
/// Asks the proxy's update feed for the newest version. A dismissed version is kept in a file beside
/// the settings and not offered again.
/// </summary>
public sealed class UpdateChecker
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly ISettingsProvider _settings;

    public UpdateChecker(ISettingsProvider settings)
    {
        _settings = settings;
    }

    private static string DismissedFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Keynotes", "dismissed_update.txt");

    /// <summary>The newest version when it is newer than this add-in's and not dismissed, else null.</summary>
    public async Task<UpdateInfo?> CheckAsync()
    {
        var proxyUrl = _settings.Load().ProxyUrl;
        if (string.IsNullOrWhiteSpace(proxyUrl)) return null;
        var latest = await Http.GetFromJsonAsync<UpdateInfo>(proxyUrl.TrimEnd('/') + "/updates/latest");
        if (latest == null || !Version.TryParse(latest.Version, out var offered)) return null;
        var current = typeof(UpdateChecker).Assembly.GetName().Version!;
        if (offered <= current) return null;
        if (File.Exists(DismissedFile) && File.ReadAllText(DismissedFile).Trim() == latest.Version) return null;
        return latest;
    }

    public void DismissVersion(string version)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(DismissedFile)!);
        File.WriteAllText(DismissedFile, version);
    }
}
