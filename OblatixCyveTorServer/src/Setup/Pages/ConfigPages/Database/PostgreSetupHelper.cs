/*
 * Builds a PostgreSQL-style connection string by inserting the given values verbatim into fixed
 * key-value pairs.
 */
namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Database;

public static class PostgreSetupHelper
{
    public static string BuildConnectionString(string host, int port, string databaseName, string username, string password)
        => $"Server={host}; Port={port}; Database={databaseName}; User Id={username}; Password={password};";
}
