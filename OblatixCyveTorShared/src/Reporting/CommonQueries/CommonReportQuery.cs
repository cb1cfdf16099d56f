using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Shared.Reporting.CommonQueries;

/// <summary>
/// What a report reads: the group types it counts and the timelines it may read.
/// </summary>
public record CommonReportQuery(ReportGroupType[] ReportGroupTypes, ReportTimeline[] Timelines)
{
    public string[] PublishKeys => Timelines.Select(t => t.PublishKey).ToArray();

    public bool Counts(ReportGroupType? reportGroupType) => reportGroupType != null && ReportGroupTypes.Contains(reportGroupType.Value);

    /// <summary>
    /// The activity is of a type counted and starts on a day of the week, month, day of the month and hour asked for
    /// (any where null).
    /// </summary>
    public bool Counts(ActivityReportActivity activity, DayOfWeek[]? daysOfWeek, int[]? monthsOfYear, int[]? daysOfMonth, TimeOnlyHoursInterval? hoursOfDay) =>
        Counts(activity.Group?.ReportGroupType)
        && (daysOfWeek == null || daysOfWeek.Contains(activity.StartTime.DayOfWeek))
        && (monthsOfYear == null || monthsOfYear.Contains(activity.StartTime.Month))
        && (daysOfMonth == null || daysOfMonth.Contains(activity.StartTime.Day))
        && (hoursOfDay == null || hoursOfDay.ContainsStartHour(new TimeOnlyHours(activity.StartTime.Hour)));
}

public record ReportTimeline(string PublishKey, TimelineUser Owner, string? EnvironmentId);
