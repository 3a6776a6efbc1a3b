using System;
using Microsoft.Data.Sqlite;

namespace Keynotes.Data;

public sealed class SqliteConnectionFactory : IDisposable
{
    private readonly string _connectionString;
    /// <summary>
    /// Process-wide flag; native SQLite initialization must run once, before any connection opens.
    /// </summary>
    private static bool _initialized;
    private static readonly object _initLock = new();

    public SqliteConnectionFactory(string databasePath)
    {
        EnsureNativeLibrary();
        DatabasePath = databasePath;

        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared
        };
        _connectionString = builder.ToString();
    }

    public string DatabasePath { get; }

    public SqliteConnection CreateConnection()
    {
        var connection = new SqliteConnection(_connectionString);
        // The caller owns the returned connection and must dispose it.
        connection.Open();
        using var cmd = connection.CreateCommand();
        // foreign_keys is per connection and off by default in SQLite, so it is set on every open
        // for the cascades to apply. WAL lets readers and a writer run at the same time.
        cmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON;";
        cmd.ExecuteNonQuery();
        return connection;
    }

    /// <summary>
    /// Initializes the native SQLite library via SQLitePCLRaw.
    /// Must be called before any SqliteConnection is opened.
    /// </summary>
    private static void EnsureNativeLibrary()
    {
        // Double-checked locking. The unlocked read skips the lock after the first call, and the
        // check inside the lock stops two threads from both initializing.
        if (_initialized) return;
        lock (_initLock)
        {
            if (_initialized) return;
            SQLitePCL.Batteries_V2.Init();
            _initialized = true;
        }
    }

    public void Dispose()
    {
        // We cannot force-dispose existing connections handed out.
        // The caller is responsible for closing their connections.
    }
}
