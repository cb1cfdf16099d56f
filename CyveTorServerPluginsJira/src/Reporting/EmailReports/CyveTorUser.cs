namespace CyveTor.Server.Plugins.Jira.Reporting.EmailReports;

/// <summary>
/// Identifies the CyveTor user; Username fills the user column of the report.
/// </summary>
public record CyveTorUser(int UserId, string Username);
