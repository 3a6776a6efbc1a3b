/*
 * Builds a Generate prompt pair with PromptBuilder, posts it to the proxy's /ai/complete endpoint
 * and returns the reply text trimmed. Settings are loaded afresh in IsConfigured and again in
 * DraftKeynoteAsync, so changed settings take effect without rebuilding the service.
 */
using System.Net.Http.Json;
using Keynotes.AI.Models;
using Keynotes.Core.Interfaces;

namespace Keynotes.AI.Services;

/// <summary>Drafts keynotes through the vendor proxy's AI endpoint.</summary>
public sealed class ProxyAIService : IAIService
{
    private readonly ISettingsProvider _settings;

    public ProxyAIService(ISettingsProvider settings)
    {
        _settings = settings;
    }

    public bool IsConfigured
    {
        get
        {
            var s = _settings.Load();
            return s.AIAssistEnabled && !string.IsNullOrWhiteSpace(s.ProxyUrl);
        }
    }

    public async Task<string> DraftKeynoteAsync(string description, string? contextBlock, CancellationToken ct = default)
    {
        // With AI assist off or no proxy URL, the call fails here before any request is made.
        if (!IsConfigured)
            throw new InvalidOperationException("AI assist is not configured.");
        var settings = _settings.Load();
        var request = new AIRequest(
            PromptBuilder.GetSystemPrompt(AIOperationType.Generate),
            PromptBuilder.BuildUserPrompt(AIOperationType.Generate, description, contextBlock),
            settings.OpenAIModel, settings.MaxTokensPerRequest, settings.LicenseKey);
        using var response = await ProxyClient.SendAsync(_settings, HttpMethod.Post, "/ai/complete", request, ct);
        var reply = await response.Content.ReadFromJsonAsync<AIReply>(cancellationToken: ct);
        // A null body or a null Text gives an empty string, never null.
        return reply?.Text?.Trim() ?? "";
    }

    private sealed record AIRequest(string SystemPrompt, string UserPrompt, string Model, int MaxTokens, string? LicenseKey);

    private sealed record AIReply(string? Text);
}
