using System.Net.Http.Json;
using Keynotes.Core.Interfaces;
using Keynotes.Core.Models;

namespace Keynotes.Core.Services;

/// <summary>
/// The add-in runs while a 30-day trial runs, or with a licence activated by the vendor proxy (an
/// auth token that has not expired).
/// </summary>
public static class LicenseGate
{
    public const int TrialDays = 30;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>Sets the trial's start on first use; later calls change nothing.</summary>
    public static void EnsureTrialStarted(ISettingsProvider provider)
    {
        var settings = provider.Load();
        if (settings.TrialStartDate.HasValue) return;
        settings.TrialStartDate = DateTime.UtcNow;
        provider.Save(settings);
    }

    public static bool IsLicensed(ISettingsProvider provider)
    {
        var settings = provider.Load();
        return HasActiveLicense(settings) || TrialDaysLeft(settings) > 0;
    }

    public static string GetStatusDescription(SettingsModel settings)
    {
        if (HasActiveLicense(settings))
            return $"Licensed until {settings.AuthTokenExpiresAt:yyyy-MM-dd}.";
        if (settings.TrialStartDate == null)
            return "Trial not started.";
        var left = TrialDaysLeft(settings);
        return left > 0 ? $"Trial: {left} day(s) left." : "Trial expired. Enter a licence key in Settings.";
    }

    /// <summary>
    /// Sends the licence key to the proxy; on success keeps the token it returns. Returns whether the
    /// key was activated and the proxy's message.
    /// </summary>
    public static async Task<(bool Activated, string Message)> ActivateAsync(ISettingsProvider provider, string licenseKey)
    {
        var settings = provider.Load();
        if (string.IsNullOrWhiteSpace(settings.ProxyUrl))
            return (false, "No proxy URL is set.");
        try
        {
            using var response = await Http.PostAsJsonAsync(settings.ProxyUrl.TrimEnd('/') + "/license/activate",
                new { licenseKey, machine = Environment.MachineName });
            var reply = await response.Content.ReadFromJsonAsync<ActivationReply>();
            if (!response.IsSuccessStatusCode || string.IsNullOrEmpty(reply?.Token) || reply.ExpiresAt == null)
                return (false, reply?.Error ?? $"Activation refused ({(int)response.StatusCode}).");
            settings.LicenseKey = licenseKey;
            settings.AuthToken = reply.Token;
            settings.AuthTokenExpiresAt = reply.ExpiresAt;
            provider.Save(settings);
            return (true, "Licence activated.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            return (false, $"Activation failed: {ex.Message}");
        }
    }

    private static bool HasActiveLicense(SettingsModel settings) =>
        !string.IsNullOrEmpty(settings.AuthToken) && settings.AuthTokenExpiresAt > DateTime.UtcNow;

    /// <summary>Days left in the trial; a start date in the future counts as no trial.</summary>
    private static int TrialDaysLeft(SettingsModel settings)
    {
        if (settings.TrialStartDate is not { } start || start > DateTime.UtcNow) return 0;
        return (int)Math.Ceiling((start.AddDays(TrialDays) - DateTime.UtcNow).TotalDays);
    }

    private sealed record ActivationReply(string? Token, DateTime? ExpiresAt, string? Error);
}
