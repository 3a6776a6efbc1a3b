/*
 * Creates the initial SQLite schema in one command: keynote metadata keyed by keynote ID, a
 * revision log, an AI interaction log, imported spec sections, a keynote-to-section map and a
 * key/value settings table. SchemaManager runs it once, while the recorded schema version is below
 * 1, and then records version 1.
 */
using System;
using Microsoft.Data.Sqlite;

namespace Keynotes.Data.Migrations;

/// <summary>
/// Initial schema creation — all tables for keynote metadata,
/// revision history, AI history, spec sections, and spec mappings.
/// </summary>
public sealed class Migration_001_Initial : IMigration
{
    /// <summary>
    /// Must stay unique and above every earlier migration, because SchemaManager compares it with
    /// MAX(version) in schema_version to decide whether Up runs.
    /// </summary>
    public int Version => 1;

    public void Up(SqliteConnection connection)
    {
        using var cmd = connection.CreateCommand();
        // Every statement uses IF NOT EXISTS, so running Up against a database that already has
        // these tables leaves them as they are instead of failing. Deleting a keynote_metadata row
        // cascades to revision_history and keynote_spec_map, which works only because connections
        // turn foreign_keys on. ai_history has no foreign key and a nullable keynote_id, so its
        // rows outlive the keynote. The composite key on keynote_spec_map allows one row per
        // keynote and section pair.
        cmd.CommandText =
            @"CREATE TABLE IF NOT EXISTS keynote_metadata (
    keynote_id          TEXT PRIMARY KEY,
    source_type         TEXT NOT NULL DEFAULT 'Project',
    standard_status     TEXT NOT NULL DEFAULT 'Active',
    deprecated_flag     INTEGER NOT NULL DEFAULT 0,
    spec_section_number TEXT,
    spec_title          TEXT,
    reference_standards TEXT,
    synonyms            TEXT,
    usage_count         INTEGER NOT NULL DEFAULT 0,
    notes               TEXT,
    ai_generated_flag   INTEGER NOT NULL DEFAULT 0,
    created_by          TEXT,
    modified_by         TEXT,
    created_date        TEXT NOT NULL DEFAULT (datetime('now')),
    modified_date       TEXT NOT NULL DEFAULT (datetime('now'))
);

CREATE TABLE IF NOT EXISTS revision_history (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    keynote_id      TEXT NOT NULL,
    change_type     TEXT NOT NULL,
    old_value       TEXT,
    new_value       TEXT,
    changed_by      TEXT,
    changed_date    TEXT NOT NULL DEFAULT (datetime('now')),
    FOREIGN KEY (keynote_id) REFERENCES keynote_metadata(keynote_id) ON DELETE CASCADE
);

CREATE INDEX IF NOT EXISTS idx_revision_keynote ON revision_history(keynote_id);

CREATE TABLE IF NOT EXISTS ai_history (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    keynote_id      TEXT,
    operation_type  TEXT NOT NULL,
    prompt_text     TEXT NOT NULL,
    response_text   TEXT NOT NULL,
    model_used      TEXT,
    tokens_used     INTEGER,
    created_date    TEXT NOT NULL DEFAULT (datetime('now')),
    accepted        INTEGER NOT NULL DEFAULT 0
);

CREATE INDEX IF NOT EXISTS idx_ai_keynote ON ai_history(keynote_id);

CREATE TABLE IF NOT EXISTS spec_sections (
    section_number  TEXT PRIMARY KEY,
    title           TEXT NOT NULL,
    description     TEXT,
    division        TEXT,
    imported_date   TEXT NOT NULL DEFAULT (datetime('now'))
);

CREATE TABLE IF NOT EXISTS keynote_spec_map (
    keynote_id      TEXT NOT NULL,
    section_number  TEXT NOT NULL,
    confidence      REAL NOT NULL DEFAULT 1.0,
    mapped_by       TEXT,
    mapped_date     TEXT NOT NULL DEFAULT (datetime('now')),
    PRIMARY KEY (keynote_id, section_number),
    FOREIGN KEY (keynote_id) REFERENCES keynote_metadata(keynote_id) ON DELETE CASCADE,
    FOREIGN KEY (section_number) REFERENCES spec_sections(section_number) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS settings (
    key     TEXT PRIMARY KEY,
    value   TEXT
);";
        cmd.ExecuteNonQuery();
    }
}
