namespace CyveTor.Server.Plugins.Jira.DataAccess.Models;

/// <summary>
/// The Jira account whose worklog a report item is about.
/// </summary>
public record JiraUser(string AccountId, string DisplayName);
