using Oblatix.CyveTor.Shared.Databases;

namespace Oblatix.CyveTor.Shared.AppSettings;

public static class DatabaseSettingsExtensions
{
    public const string DefaultProvider = "SQLite";

    /// <summary>
    /// The stored provider, null until the setup stores one.
    /// </summary>
    public static string? GetDatabaseProvider(this IGlobalAppSettingsSnapshot settings) => settings.Get<string>("database.provider");

    public static DatabaseConnectionInfo GetConnectionInfo(this IGlobalAppSettingsSnapshot settings, DatabaseTypes databaseType)
    {
        // Every database type other than Core reads the reporting key.
        var key = databaseType == DatabaseTypes.Core ? "database.connectionString" : "reporting.database.connectionString";
        // The connection string stays null when unset, and SqlDatabases then falls back to the
        // provider's default.
        return new DatabaseConnectionInfo(databaseType, settings.GetDatabaseProvider() ?? DefaultProvider, settings.Get<string>(key));
    }
}
