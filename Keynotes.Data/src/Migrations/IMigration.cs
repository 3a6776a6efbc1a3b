using Microsoft.Data.Sqlite;

namespace Keynotes.Data.Migrations;

/// <summary>
/// Single migration step. Each migration has a version number and
/// implements Up (apply changes) — no Down, to keep migrations simple
/// and deterministic.
/// </summary>
public interface IMigration
{
    /// <summary>
    /// Compared against the highest value in schema_version to decide whether Up runs.
    /// </summary>
    int Version { get; }
    /// <summary>
    /// Receives an already open connection with foreign keys enabled. It must not dispose the
    /// connection.
    /// </summary>
    void Up(SqliteConnection connection);
}
