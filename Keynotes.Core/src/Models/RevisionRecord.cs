namespace Keynotes.Core.Models;

/// <summary>One row of revision_history: a change made to a keynote.</summary>
public sealed class RevisionRecord
{
    public long Id { get; set; }
    public string KeynoteId { get; set; } = "";
    public string ChangeType { get; set; } = "";
    public string? OldValue { get; set; }
    public string? NewValue { get; set; }
    public string? ChangedBy { get; set; }
    public DateTime ChangedDate { get; set; }
}
