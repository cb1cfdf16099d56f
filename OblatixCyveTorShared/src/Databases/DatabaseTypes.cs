namespace Oblatix.CyveTor.Shared.Databases;

/// <summary>
/// The two databases of an installation: Core (documents, settings, users) and Reports (activities).
/// </summary>
public enum DatabaseTypes
{
    Core,
    Reports,
}

/// <summary>
/// A database's provider ("SQLite", "PostgreSql" or "MsSql") and connection string as the settings
/// file holds them; a null connection string means the provider's default (SQLite: a file in the data folder).
/// </summary>
public record DatabaseConnectionInfo(DatabaseTypes DatabaseType, string Provider, string? ConnectionString);
