/*
 * One row of the Jira sync report: the users, the issue and day, the durations before and after,
 * any error text and the sync time.
 */
using Oblatix.CyveTor.Shared.Time;
using CyveTor.Server.Plugins.Jira.DataAccess.Models;

namespace CyveTor.Server.Plugins.Jira.Reporting.EmailReports;

public record JiraSyncReportItem(JiraUser JiraUser, CyveTorUser CyveTorUser, string IssueKey, DateOnly Date,
    TimeSpanMinutes? OldDuration, TimeSpanMinutes? NewDuration, string? Exception, DateTime SyncUtcTime);
