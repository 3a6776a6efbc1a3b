/*
 * Builds one request per call against the proxy URL read from settings at call time, and shares a
 * single HttpClient with a 60-second timeout across all callers.
 */
using System.Net.Http.Json;
using Keynotes.Core.Interfaces;
using Keynotes.Core.Models;

namespace Keynotes.AI.Services;

/// <summary>HTTP calls to the vendor proxy at SettingsModel.ProxyUrl, with the licence key in a header.</summary>
internal static class ProxyClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    public static async Task<HttpResponseMessage> SendAsync(ISettingsProvider provider, HttpMethod method, string path,
        object? body = null, CancellationToken ct = default)
    {
        SettingsModel settings = provider.Load();
        if (string.IsNullOrWhiteSpace(settings.ProxyUrl))
            throw new InvalidOperationException("No proxy URL is set in Settings.");
        // TrimEnd keeps a single slash between the base and the path: a ProxyUrl ending in '/'
        // plus '/projects' does not produce '//projects'.
        var request = new HttpRequestMessage(method, settings.ProxyUrl.TrimEnd('/') + path);
        request.Headers.Add("X-License-Key", settings.LicenseKey ?? "");
        if (body != null) request.Content = JsonContent.Create(body);
        var response = await Http.SendAsync(request, ct);
        // Callers only receive success responses; any other status throws, with the status code
        // and the response body in the message.
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Proxy answered {(int)response.StatusCode}: {await response.Content.ReadAsStringAsync(ct)}",
                null, response.StatusCode);
        return response;
    }
}
