/*
 * Brings the database up to the latest schema at startup. It compares the highest version recorded
 * in schema_version with each registered migration's Version, runs the newer migrations in
 * ascending order and records each one right after it completes.
 */
using System;
using System.Linq;
using Keynotes.Data.Migrations;
using Microsoft.Data.Sqlite;

namespace Keynotes.Data.Schema;

/// <summary>
/// SQLite schema migration manager.
/// Tracks schema version via a schema_version table and applies
/// pending migrations in order on startup.
/// </summary>
public static class SchemaManager
{
    /// <summary>
    /// New migrations are added here. Their order in the array does not matter, because
    /// EnsureCreated sorts them by Version.
    /// </summary>
    private static readonly IMigration[] Migrations =
    {
        new Migration_001_Initial()
    };

    /// <summary>Ensures database is created and all migrations are applied.</summary>
    public static void EnsureCreated(SqliteConnectionFactory factory)
    {
        using var connection = factory.CreateConnection();
        EnsureVersionTable(connection);

        // Example: a fresh database gives 0, so migration 1 runs and version 1 is stored; on the
        // next start MAX(version) is 1 and nothing runs.
        var currentVersion = GetCurrentVersion(connection);

        foreach (var migration in Migrations
            .Where(m => m.Version > currentVersion)
            .OrderBy(m => m.Version))
        {
            migration.Up(connection);
            // Up and this insert share no transaction, so if Up throws, the version stays
            // unrecorded and the migration runs again on the next start, relying on IF NOT EXISTS.
            RecordVersion(connection, migration.Version);
        }
    }

    private static void EnsureVersionTable(SqliteConnection connection)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            @"CREATE TABLE IF NOT EXISTS schema_version (
    version     INTEGER NOT NULL,
    applied_at  TEXT NOT NULL DEFAULT (datetime('now'))
);";
        cmd.ExecuteNonQuery();
    }

    private static int GetCurrentVersion(SqliteConnection connection)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT MAX(version) FROM schema_version;";
        var result = cmd.ExecuteScalar();
        // MAX over an empty table yields NULL, which is read here as version 0.
        return result is DBNull or null ? 0 : Convert.ToInt32(result);
    }

    private static void RecordVersion(SqliteConnection connection, int version)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "INSERT INTO schema_version (version) VALUES (@version);";
        cmd.Parameters.AddWithValue("@version", version);
        cmd.ExecuteNonQuery();
    }
}
