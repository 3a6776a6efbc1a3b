namespace Keynotes.Core.Models;

/// <summary>
/// One line of the keynote file: its key, the key of its parent group (null for a top group) and
/// its text.
/// </summary>
public sealed record KeynoteEntry(string Id, string? ParentId, string Text);
