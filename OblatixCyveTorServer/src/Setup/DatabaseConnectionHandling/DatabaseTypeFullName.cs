namespace Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;

/// <summary>
/// The default names of the two databases on a database server.
/// </summary>
public static class DatabaseTypeFullName
{
    public const string CyveTorCore = "CyveTorCore";

    public const string CyveTorReports = "CyveTorReports";
}
