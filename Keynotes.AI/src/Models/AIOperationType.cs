namespace Keynotes.AI.Models;

/// <summary>What an AI request asks for; PromptBuilder gives each its own prompts.</summary>
public enum AIOperationType
{
    Rewrite,
    Generate,
    FindSpecRef,
    Chat
}
