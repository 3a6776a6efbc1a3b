namespace Keynotes.Core.Models;

/// <summary>
/// An element of the model that uses a keynote; KeynoteType tells whether it comes from the
/// element itself, its type or a material.
/// </summary>
public sealed record UsageRecord(
    long ElementId, string Category, string Family, string Type, string KeynoteType, string? Details = null);
