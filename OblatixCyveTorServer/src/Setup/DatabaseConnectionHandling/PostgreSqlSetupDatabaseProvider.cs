using System.Data.Common;
using Npgsql;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Database;

namespace Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;

/// <summary>
/// PostgreSQL; the server name is "host" or "host:port" (5432 when left out).
/// </summary>
public class PostgreSqlSetupDatabaseProvider : ISetupDatabaseProvider
{
    public async Task<ISetupDatabaseConnection> OpenConnectionAsync(string serverName, string? username, string? password, CancellationToken cancellationToken)
    {
        // Connects to the postgres database because the target may not exist yet. Null credentials
        // are passed on unchecked.
        var connection = new NpgsqlConnection(BuildConnectionString(serverName, "postgres", username!, password!));
        return new Connection(await SetupDatabaseConnection.OpenAsync(connection, cancellationToken).ConfigureAwait(false));
    }

    public string BuildConnectionString(string serverName, string databaseName, string username, string password)
    {
        // Splits at the last colon: "db:6543" gives host "db" and port 6543, and "db" gives port
        // 5432. A port that is not a number makes int.Parse throw FormatException.
        var colon = serverName.LastIndexOf(':');
        return colon < 0
            ? PostgreSetupHelper.BuildConnectionString(serverName, 5432, databaseName, username, password)
            : PostgreSetupHelper.BuildConnectionString(serverName[..colon], int.Parse(serverName[(colon + 1)..]), databaseName, username, password);
    }

    private sealed class Connection(DbConnection connection) : SetupDatabaseConnection(connection)
    {
        /// <summary>
        /// QuoteIdentifier wraps a name in double quotes and doubles any quote inside it.
        /// </summary>
        private static readonly NpgsqlCommandBuilder Quoter = new();

        public override Task CreateLoginAsync(string username, string password, CancellationToken cancellationToken) =>
            ExecuteAsync($"CREATE ROLE {Quoter.QuoteIdentifier(username)} LOGIN PASSWORD {QuoteLiteral(password)}", cancellationToken);

        /// <summary>
        /// The owner is set in the same statement, so the role must exist first.
        /// </summary>
        public override Task CreateDatabaseAsync(string databaseName, string owner, CancellationToken cancellationToken) =>
            ExecuteAsync($"CREATE DATABASE {Quoter.QuoteIdentifier(databaseName)} OWNER {Quoter.QuoteIdentifier(owner)}", cancellationToken);
    }
}
