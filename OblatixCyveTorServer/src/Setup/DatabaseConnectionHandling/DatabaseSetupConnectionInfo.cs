namespace Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;

/// <summary>
/// The server, the application's login and the names of the Core and Reports databases.
/// </summary>
public record DatabaseSetupConnectionInfo(string Provider, string ServerName, string Username, string Password, string CoreDatabaseName, string ReportsDatabaseName);
