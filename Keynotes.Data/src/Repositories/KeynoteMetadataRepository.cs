/*
 * Reads and writes keynote metadata and its revision log through Dapper, opening a fresh
 * connection from the shared factory for every call and disposing it when the call ends. Queries
 * alias each snake_case column to the matching KeynoteMetadata or RevisionRecord property so
 * Dapper can bind results by name. Single and bulk upserts use the same INSERT ... ON CONFLICT
 * statement. Revision entries and usage-count changes are separate calls, so the caller decides
 * whether to log a revision alongside an upsert.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Keynotes.Core.Interfaces;
using Keynotes.Core.Models;
using Microsoft.Data.Sqlite;

namespace Keynotes.Data.Repositories;

public sealed class KeynoteMetadataRepository : IKeynoteRepository
{
    /// <summary>
    /// Supplies connections that are already open, with WAL journaling and foreign keys turned on.
    /// </summary>
    private readonly SqliteConnectionFactory _factory;

    public KeynoteMetadataRepository(SqliteConnectionFactory factory)
    {
        _factory = factory;
    }

    public async Task<KeynoteMetadata?> GetAsync(string keynoteId)
    {
        using var conn = _factory.CreateConnection();
        // Returns null when no row matches; the primary key keeps a match to at most one row.
        return await conn.QuerySingleOrDefaultAsync<KeynoteMetadata>(
            "SELECT keynote_id AS KeynoteId, source_type AS SourceType, standard_status AS StandardStatus, deprecated_flag AS DeprecatedFlag, spec_section_number AS SpecSectionNumber, spec_title AS SpecTitle, reference_standards AS ReferenceStandards, synonyms AS Synonyms, usage_count AS UsageCount, notes AS Notes, ai_generated_flag AS AIGeneratedFlag, created_by AS CreatedBy, modified_by AS ModifiedBy, created_date AS CreatedDate, modified_date AS ModifiedDate FROM keynote_metadata WHERE keynote_id = @Id",
            new { Id = keynoteId });
    }

    public async Task<IReadOnlyList<KeynoteMetadata>> GetAllAsync()
    {
        using var conn = _factory.CreateConnection();
        var results = await conn.QueryAsync<KeynoteMetadata>(
            "SELECT keynote_id AS KeynoteId, source_type AS SourceType, standard_status AS StandardStatus, deprecated_flag AS DeprecatedFlag, spec_section_number AS SpecSectionNumber, spec_title AS SpecTitle, reference_standards AS ReferenceStandards, synonyms AS Synonyms, usage_count AS UsageCount, notes AS Notes, ai_generated_flag AS AIGeneratedFlag, created_by AS CreatedBy, modified_by AS ModifiedBy, created_date AS CreatedDate, modified_date AS ModifiedDate FROM keynote_metadata");
        // Copied into a list to satisfy the IReadOnlyList return type; an empty table gives an
        // empty list, not null.
        return results.ToList();
    }

    public async Task UpsertAsync(KeynoteMetadata metadata)
    {
        using var conn = _factory.CreateConnection();
        // On conflict, created_by and created_date keep their first values, so they only matter on
        // the insert path. Because created_date and modified_date are given explicitly, their
        // datetime('now') defaults are bypassed, and a null in either would break the NOT NULL
        // rule.
        await conn.ExecuteAsync(
            @"INSERT INTO keynote_metadata (keynote_id, source_type, standard_status, deprecated_flag,
    spec_section_number, spec_title, reference_standards, synonyms, usage_count, notes,
    ai_generated_flag, created_by, modified_by, created_date, modified_date)
VALUES (@KeynoteId, @SourceType, @StandardStatus, @DeprecatedFlag,
    @SpecSectionNumber, @SpecTitle, @ReferenceStandards, @Synonyms, @UsageCount, @Notes,
    @AIGeneratedFlag, @CreatedBy, @ModifiedBy, @CreatedDate, @ModifiedDate)
ON CONFLICT(keynote_id) DO UPDATE SET
    source_type = @SourceType,
    standard_status = @StandardStatus,
    deprecated_flag = @DeprecatedFlag,
    spec_section_number = @SpecSectionNumber,
    spec_title = @SpecTitle,
    reference_standards = @ReferenceStandards,
    synonyms = @Synonyms,
    usage_count = @UsageCount,
    notes = @Notes,
    ai_generated_flag = @AIGeneratedFlag,
    modified_by = @ModifiedBy,
    modified_date = @ModifiedDate",
            metadata);
    }

    public async Task DeleteAsync(string keynoteId)
    {
        using var conn = _factory.CreateConnection();
        await conn.ExecuteAsync(
            "DELETE FROM keynote_metadata WHERE keynote_id = @Id",
            new { Id = keynoteId });
    }

    public async Task BulkUpsertAsync(IReadOnlyList<KeynoteMetadata> batch)
    {
        using var conn = _factory.CreateConnection();
        // All rows share one transaction: if any insert throws, the transaction is disposed
        // without Commit and the whole batch rolls back. An empty batch commits an empty
        // transaction.
        using var tx = conn.BeginTransaction();
        foreach (var item in batch)
        {
            // The transaction must be passed to each command, because Microsoft.Data.Sqlite
            // rejects commands on a connection with a pending transaction unless they are enlisted
            // in it.
            await conn.ExecuteAsync(
                @"INSERT INTO keynote_metadata (keynote_id, source_type, standard_status, deprecated_flag,
    spec_section_number, spec_title, reference_standards, synonyms, usage_count, notes,
    ai_generated_flag, created_by, modified_by, created_date, modified_date)
VALUES (@KeynoteId, @SourceType, @StandardStatus, @DeprecatedFlag,
    @SpecSectionNumber, @SpecTitle, @ReferenceStandards, @Synonyms, @UsageCount, @Notes,
    @AIGeneratedFlag, @CreatedBy, @ModifiedBy, @CreatedDate, @ModifiedDate)
ON CONFLICT(keynote_id) DO UPDATE SET
    source_type = @SourceType,
    standard_status = @StandardStatus,
    deprecated_flag = @DeprecatedFlag,
    spec_section_number = @SpecSectionNumber,
    spec_title = @SpecTitle,
    reference_standards = @ReferenceStandards,
    synonyms = @Synonyms,
    usage_count = @UsageCount,
    notes = @Notes,
    ai_generated_flag = @AIGeneratedFlag,
    modified_by = @ModifiedBy,
    modified_date = @ModifiedDate",
                item, tx);
        }
        tx.Commit();
    }

    public async Task<IReadOnlyList<RevisionRecord>> GetRevisionHistoryAsync(string keynoteId)
    {
        using var conn = _factory.CreateConnection();
        // Newest first: datetime('now') writes 'YYYY-MM-DD HH:MM:SS' text, which sorts in time
        // order as a string. Rows from the same second come back in no set order.
        var results = await conn.QueryAsync<RevisionRecord>(
            "SELECT id AS Id, keynote_id AS KeynoteId, change_type AS ChangeType, old_value AS OldValue, new_value AS NewValue, changed_by AS ChangedBy, changed_date AS ChangedDate FROM revision_history WHERE keynote_id = @Id ORDER BY changed_date DESC",
            new { Id = keynoteId });
        return results.ToList();
    }

    public async Task RecordRevisionAsync(string keynoteId, string changeType, string? oldValue, string? newValue, string? changedBy)
    {
        using var conn = _factory.CreateConnection();
        // id and changed_date come from column defaults. Foreign keys are enforced, so the keynote
        // ID must already exist in keynote_metadata or the insert fails.
        await conn.ExecuteAsync(
            @"INSERT INTO revision_history (keynote_id, change_type, old_value, new_value, changed_by)
VALUES (@KeynoteId, @ChangeType, @OldValue, @NewValue, @ChangedBy)",
            new { KeynoteId = keynoteId, ChangeType = changeType, OldValue = oldValue, NewValue = newValue, ChangedBy = changedBy });
    }

    public async Task IncrementUsageCountAsync(string keynoteId, int delta)
    {
        using var conn = _factory.CreateConnection();
        // The addition happens inside the UPDATE rather than as a read and write in C#. For
        // example, a count of 3 with delta 2 becomes 5, and a negative delta subtracts. An unknown
        // ID updates no row and raises nothing.
        await conn.ExecuteAsync(
            "UPDATE keynote_metadata SET usage_count = usage_count + @Delta, modified_date = datetime('now') WHERE keynote_id = @Id",
            new { Id = keynoteId, Delta = delta });
    }
}
