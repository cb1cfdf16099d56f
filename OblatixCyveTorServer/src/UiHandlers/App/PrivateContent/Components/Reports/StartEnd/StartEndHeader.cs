/*
 * Builds the summary header of a start/end report from per-group daily work summaries. It averages
 * start time, end time and work duration over dates that have at least one interval, and starts
 * every "Ok" flag as true. Only when exactly one user id is passed does it check that user's
 * required presence window and expected hours, setting late/early counts and the flags. Time
 * values are turned into seconds after the day-start shift is applied.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.StartEnd;

public class StartEndHeader
{
    public int? AverageStartTime { get; set; }
    public bool AverageStartTimeOk { get; set; }
    public int? AverageEndTime { get; set; }
    public bool AverageEndTimeOk { get; set; }
    public int? AverageDuration { get; set; }
    public bool? AverageDurationOk { get; set; }

    public int? TotalLateForWork { get; set; }
    public int? TotalEarlyLeave { get; set; }
    public bool TotalLateForWorkOk { get; set; }
    public bool TotalEarlyLeaveOk { get; set; }

    public bool RequiredPresenceEnabled { get; set; }
    public bool ExpectedUserWorkHoursEnabled { get; set; }

    public static StartEndHeader CreateFromResult(
        DayStartShift dayStartShift,
        int? requiredPresenceFrom,
        int? requiredPresenceTo,
        int? expectedUserWorkHoursInSeconds,
        int[]? userIds,
        Dictionary<int, int> expectedUserWorkHoursByUser,
        Dictionary<int, Tuple<int, int>> expectedPresenceByUser,
        Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> groupedDayWorkSummaries)
    {
        var isForSingleUser = userIds is { Length: 1 };
        // Flattens all groups into one date-keyed dictionary, and ToDictionary throws if two
        // groups hold the same date. A date is kept when any of its summaries has an interval, so
        // summaries without one can still remain inside a kept date.
        var summariesByDate = groupedDayWorkSummaries.SelectMany(a => a.Value.Where(d => d.Value.Any(c => c.DayInterval != null))).ToDictionary(a => a.Key, a => a.Value);
        
        // Each average is taken per date first and then across dates, so every date counts equally
        // whatever its number of summaries. Summaries are averaged with a zero shift, then the
        // real shift is applied to the result. The double result is truncated by the int? cast, so
        // 30600.5 becomes 30600.
        var header = new StartEndHeader
        {
            AverageStartTime = summariesByDate.Any()
                ? (int?)summariesByDate.Average(a => StartTimeToSeconds(a.Value
                    .AverageStartTime(d => d.DayInterval?.Start, DayStartShift.Zero), dayStartShift))
                : null,
            AverageEndTime = summariesByDate.Any()
                ? (int?)summariesByDate.Average(a => EndTimeToSeconds(a.Value
                    .AverageEndTime(d => d.DayInterval?.End, DayStartShift.Zero), dayStartShift))
                : null,
            AverageDuration = summariesByDate.Any()
                ? (int?)summariesByDate.Average(a => a.Value.Average(static i => GetDuration(i)))
                : null,
            
            AverageStartTimeOk = true,
            AverageEndTimeOk = true,
            AverageDurationOk = true
        };

        if (isForSingleUser)
        {
            // A date counts as a working day if any of its summaries is not a weekend, and then
            // all of its summaries are included.
            var workDaySummaries = summariesByDate.Where(a => a.Value.Any(c => !c.IsWeekend)).SelectMany(a => a.Value).ToArray();
            var userRequiredFromTo = CustomWorkTimeSettingsHelper.GetRequiredPresenceForUser(
                userIds![0],
                requiredPresenceFrom,
                requiredPresenceTo,
                expectedPresenceByUser);

            // Presence checks need both bounds; with only one bound the counts stay null and the
            // start/end flags stay true.
            if (userRequiredFromTo.Item1.HasValue && userRequiredFromTo.Item2.HasValue)
            {
                header.RequiredPresenceEnabled = true;

                header.TotalEarlyLeave = workDaySummaries.Any()
                    ? workDaySummaries.Count(c => EndTimeToSeconds(c.DayInterval?.End, dayStartShift) < userRequiredFromTo.Item2)
                    : null;
                header.TotalLateForWork = workDaySummaries.Any()
                    ? workDaySummaries.Count(c => StartTimeToSeconds(c.DayInterval?.Start, dayStartShift) > userRequiredFromTo.Item1)
                    : null;

                // A count is Ok when it is zero or when there were no working-day summaries.
                header.TotalEarlyLeaveOk = header.TotalEarlyLeave is null or <= 0;
                header.TotalLateForWorkOk = header.TotalLateForWork is null or <= 0;
                header.AverageStartTimeOk = !header.AverageStartTime.HasValue
                    || header.AverageStartTime <= userRequiredFromTo.Item1.Value;
                header.AverageEndTimeOk = !header.AverageEndTime.HasValue
                    || header.AverageEndTime >= userRequiredFromTo.Item2.Value;
            }

            // The user's own expected duration takes precedence, and the global setting is used
            // only when that lookup gives null.
            var expected = CustomWorkTimeSettingsHelper.GetExpectedDurationForUser(
                    userIds[0],
                    expectedUserWorkHoursByUser)
                ?? expectedUserWorkHoursInSeconds;

            if (expected.HasValue)
            {
                header.ExpectedUserWorkHoursEnabled = true;
                if (header.AverageDuration.HasValue)
                    header.AverageDurationOk = (header.AverageDuration - expected) >= 0;
            }
        }

        return header;
    }

    /// <summary>
    /// A null time gives null, which Average skips and comparisons treat as false.
    /// </summary>
    private static int? StartTimeToSeconds(TimeOnlySeconds? time, DayStartShift dayStartShift)
    {
        var timeSpan = (TimeSpan?)time?.ToTimeSpanSeconds();
        return timeSpan?.StartTimeSpanToSecondsWithDayStartShift(dayStartShift);
    }

    private static int? EndTimeToSeconds(TimeOnlySeconds? time, DayStartShift dayStartShift)
    {
        var timeSpan = (TimeSpan?)time?.ToTimeSpanSeconds();
        return timeSpan?.EndTimeSpanToSecondsWithDayStartShift(dayStartShift);
    }

    private static int? GetDuration(GroupDayWorkSummary summary) =>
        RangeService.GetDuration(
            (TimeSpan?)summary.DayInterval?.Start.ToTimeSpanSeconds(),
            (TimeSpan?)summary.DayInterval?.End.ToTimeSpanSeconds());
}
