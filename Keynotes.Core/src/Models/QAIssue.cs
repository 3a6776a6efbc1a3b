namespace Keynotes.Core.Models;

public enum QASeverity
{
    Info,
    Warning,
    Error
}

/// <summary>One finding of the QA report.</summary>
public sealed record QAIssue(string KeynoteId, QASeverity Severity, string Message);
