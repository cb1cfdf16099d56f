using System.Collections.Concurrent;
using System.Data.Common;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Databases.Sql;

namespace Oblatix.CyveTor.Shared.Databases;

/// <summary>
/// The Core and Reports databases as the settings file names them, each read once on first use.
/// </summary>
public class SqlDatabases
{
    private readonly SettingsFileUpdater _settingsFile;
    private readonly string _dataFolder;
    private readonly ConcurrentDictionary<DatabaseTypes, SqlDatabase> _databases = new();

    public SqlDatabases(SettingsFileUpdater settingsFile, string dataFolder)
    {
        _settingsFile = settingsFile;
        _dataFolder = dataFolder;
    }

    /// <summary>
    /// Under a race, GetOrAdd may build more than one instance, but only one is kept and handed
    /// out.
    /// </summary>
    public SqlDatabase Get(DatabaseTypes databaseType) => _databases.GetOrAdd(databaseType, Create);

    /// <summary>
    /// The dialect and connection string of a database as <paramref name="settings" /> name it: the
    /// stored connection string, else the provider's default in <paramref name="dataFolder" />.
    /// </summary>
    public static (SqlDialect Dialect, string ConnectionString) GetConnection(IGlobalAppSettingsSnapshot settings, DatabaseTypes databaseType, string dataFolder)
    {
        var info = settings.GetConnectionInfo(databaseType);
        var dialect = SqlDialect.ForProvider(info.Provider);
        // The throw is reached only when the dialect gives no default either.
        var connectionString = info.ConnectionString ?? dialect.GetDefaultConnectionString(dataFolder, databaseType)
            ?? throw new InvalidOperationException($"The settings file has no connection string for the {databaseType} database");
        return (dialect, connectionString);
    }

    private SqlDatabase Create(DatabaseTypes databaseType)
    {
        // The settings file is read once per type. Later changes are not seen by the cached
        // database.
        var (dialect, connectionString) = GetConnection(_settingsFile.GetSnapshot(), databaseType, _dataFolder);
        // Core holds only the Documents table, and every other type gets the reports tables.
        return new SqlDatabase(dialect, connectionString, databaseType == DatabaseTypes.Core ? [dialect.CreateDocumentsTable] : dialect.CreateReportsTables);
    }
}

/// <summary>
/// One database; its tables are created when the first connection is opened.
/// </summary>
public class SqlDatabase
{
    private readonly string _connectionString;
    private readonly string[] _createTables;
    private readonly AsyncLock _createLock = new();
    private bool _created;

    public SqlDatabase(SqlDialect dialect, string connectionString, string[] createTables)
    {
        Dialect = dialect;
        _connectionString = connectionString;
        _createTables = createTables;
    }

    public SqlDialect Dialect { get; }

    public async Task<DbConnection> OpenConnectionAsync(CancellationToken cancellationToken = default)
    {
        var connection = Dialect.CreateConnection(_connectionString);
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            // This is checked without the lock so it can be skipped once the tables exist.
            // CreateTablesAsync checks again under the lock.
            if (!_created)
            {
                await CreateTablesAsync(connection, cancellationToken).ConfigureAwait(false);
            }

            return connection;
        }
        catch
        {
            // The connection is also disposed when table creation fails.
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    private async Task CreateTablesAsync(DbConnection connection, CancellationToken cancellationToken)
    {
        using var _ = await _createLock.LockAsync(cancellationToken).ConfigureAwait(false);
        if (_created)
        {
            return;
        }

        foreach (var sql in _createTables)
        {
            await using var command = connection.CreateCommand();
            command.CommandText = sql;
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // This is set only after every statement succeeds, so a failure retries on the next open.
        // The statements must therefore tolerate existing tables.
        _created = true;
    }
}
