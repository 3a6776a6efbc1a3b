/*
 * Declares the storage operations for keynote metadata rows and for the change records kept
 * against each keynote id.
 */
using Keynotes.Core.Models;

namespace Keynotes.Core.Interfaces;

/// <summary>Keynote metadata and revision history of one project.</summary>
public interface IKeynoteRepository
{
    Task<KeynoteMetadata?> GetAsync(string keynoteId);
    Task<IReadOnlyList<KeynoteMetadata>> GetAllAsync();
    Task UpsertAsync(KeynoteMetadata metadata);
    Task DeleteAsync(string keynoteId);
    Task BulkUpsertAsync(IReadOnlyList<KeynoteMetadata> batch);
    Task<IReadOnlyList<RevisionRecord>> GetRevisionHistoryAsync(string keynoteId);
    /// <summary>
    /// changeType is free text, not an enum, so callers choose the labels.
    /// </summary>
    Task RecordRevisionAsync(string keynoteId, string changeType, string? oldValue, string? newValue, string? changedBy);
    Task IncrementUsageCountAsync(string keynoteId, int delta);
}
