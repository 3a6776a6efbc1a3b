namespace Keynotes.Core.Interfaces;

/// <summary>AI drafting of keynote text.</summary>
public interface IAIService
{
    /// <summary>AI assist is enabled and a proxy URL is set.</summary>
    bool IsConfigured { get; }

    /// <summary>Drafts the text of a new keynote for the description, with the model context as instructions.</summary>
    Task<string> DraftKeynoteAsync(string description, string? contextBlock, CancellationToken ct = default);
}
