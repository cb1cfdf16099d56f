using System.Data.Common;

namespace Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;

/// <summary>
/// A database server as the setup reaches it: signed in as an administrator (a null username
/// signs in as the current Windows user where the server allows it).
/// </summary>
public interface ISetupDatabaseProvider
{
    Task<ISetupDatabaseConnection> OpenConnectionAsync(string serverName, string? username, string? password, CancellationToken cancellationToken);

    string BuildConnectionString(string serverName, string databaseName, string username, string password);
}

public interface ISetupDatabaseConnection : IDisposable
{
    Task CreateLoginAsync(string username, string password, CancellationToken cancellationToken);

    Task CreateDatabaseAsync(string databaseName, string owner, CancellationToken cancellationToken);
}

/// <summary>
/// An open administrator connection. DDL takes no parameters, so names and passwords are quoted.
/// </summary>
public abstract class SetupDatabaseConnection(DbConnection connection) : ISetupDatabaseConnection
{
    public abstract Task CreateLoginAsync(string username, string password, CancellationToken cancellationToken);

    public abstract Task CreateDatabaseAsync(string databaseName, string owner, CancellationToken cancellationToken);

    public static async Task<DbConnection> OpenAsync(DbConnection connection, CancellationToken cancellationToken)
    {
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    protected static string QuoteLiteral(string value) => "'" + value.Replace("'", "''") + "'";

    protected async Task ExecuteAsync(string sql, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public void Dispose() => connection.Dispose();
}
