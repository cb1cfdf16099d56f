using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;

/// <summary>
/// SQL Server; the application signs in with an SQL Server login that owns both databases.
/// </summary>
public class MsSqlSetupDatabaseProvider : ISetupDatabaseProvider
{
    public async Task<ISetupDatabaseConnection> OpenConnectionAsync(string serverName, string? username, string? password, CancellationToken cancellationToken)
    {
        // Connects to master because the target databases may not exist yet.
        // TrustServerCertificate accepts the server's certificate without validating its chain.
        var builder = new SqlConnectionStringBuilder { DataSource = serverName, InitialCatalog = "master", TrustServerCertificate = true };
        // A null username means Windows integrated authentication, and the password is then
        // ignored.
        if (username == null)
        {
            builder.IntegratedSecurity = true;
        }
        else
        {
            builder.UserID = username;
            builder.Password = password;
        }

        return new Connection(await SetupDatabaseConnection.OpenAsync(new SqlConnection(builder.ConnectionString), cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Always builds an SQL Server login connection; integrated security is never used here.
    /// </summary>
    public string BuildConnectionString(string serverName, string databaseName, string username, string password) =>
        new SqlConnectionStringBuilder
        {
            DataSource = serverName,
            InitialCatalog = databaseName,
            UserID = username,
            Password = password,
            TrustServerCertificate = true,
        }.ConnectionString;

    private sealed class Connection(DbConnection connection) : SetupDatabaseConnection(connection)
    {
        /// <summary>
        /// QuoteIdentifier wraps a name in brackets and doubles any "]", so a]b becomes [a]]b].
        /// </summary>
        private static readonly SqlCommandBuilder Quoter = new();

        /// <summary>
        /// The login name is quoted as an identifier, and the password as a Unicode N'' literal.
        /// </summary>
        public override Task CreateLoginAsync(string username, string password, CancellationToken cancellationToken) =>
            ExecuteAsync($"CREATE LOGIN {Quoter.QuoteIdentifier(username)} WITH PASSWORD = N{QuoteLiteral(password)}", cancellationToken);

        public override async Task CreateDatabaseAsync(string databaseName, string owner, CancellationToken cancellationToken)
        {
            // The database is created first and then given to the owner. The owner login must
            // already exist, so CreateLoginAsync has to run before this.
            await ExecuteAsync($"CREATE DATABASE {Quoter.QuoteIdentifier(databaseName)}", cancellationToken).ConfigureAwait(false);
            await ExecuteAsync($"ALTER AUTHORIZATION ON DATABASE::{Quoter.QuoteIdentifier(databaseName)} TO {Quoter.QuoteIdentifier(owner)}", cancellationToken).ConfigureAwait(false);
        }
    }
}
