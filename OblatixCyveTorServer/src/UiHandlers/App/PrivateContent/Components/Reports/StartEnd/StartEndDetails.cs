using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.WorkFreeDays;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.StartEnd;

/// <summary>
/// The arrival and departure of one group day by day, with its header; times are shifted seconds.
/// </summary>
public class StartEndDetails
{
    public StartEndDetailsItem[]? Items { get; set; }

    public required StartEndHeader Header { get; set; }

    /// <param name="timelineUserIds">The users of the report: for one user, that user's own presence and hours apply.</param>
    public static StartEndDetails CreateFromResult(DateOnly from, DateOnly to, DayStartShift dayStartShift, int? expectedUserWorkHours,
        DayOfWeek[]? daysOfWeek, int? requiredPresenceFrom, int? requiredPresenceTo, RangeService rangeService, int[] timelineUserIds,
        Dictionary<int, Tuple<int, int>> expectedPresenceByUser, Dictionary<int, int> expectedWorkHoursByUser,
        IReadOnlyDictionary<DateOnly, WorkDayWithName> workFreeDays, IReadOnlyDictionary<DateOnly, WorkDayWithName> additionalWorkDays,
        Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> groupedDayWorkSummaries, bool shouldIncludeLeave)
    {
        // Exactly one user selects that user's own expected hours and presence; any other count
        // uses the values passed in.
        int? userId = timelineUserIds.Length == 1 ? timelineUserIds[0] : null;
        // A user without own hours falls back to expectedUserWorkHours.
        var expected = userId == null ? expectedUserWorkHours : CustomWorkTimeSettingsHelper.GetExpectedDurationForUser(userId.Value, expectedWorkHoursByUser) ?? expectedUserWorkHours;
        var presence = userId == null
            ? new Tuple<int?, int?>(requiredPresenceFrom, requiredPresenceTo)
            : CustomWorkTimeSettingsHelper.GetRequiredPresenceForUser(userId.Value, requiredPresenceFrom, requiredPresenceTo, expectedPresenceByUser);
        var summaries = groupedDayWorkSummaries.ByDate();

        // A null daysOfWeek keeps every date from from through to.
        var items = from.Through(to).Where(date => daysOfWeek == null || daysOfWeek.Contains(date.DayOfWeek)).Select(date =>
        {
            // summaries must hold every date in the range, or the lookup throws.
            var days = summaries[date].ToArray();
            // Days without a DayInterval stay out of the start, end, active time and duration
            // averages.
            var worked = days.Where(d => d.DayInterval != null).ToArray();
            var isWorkDay = rangeService.IsWorkDay(date);
            // Averages are truncated to whole seconds, e.g. 28800 and 28801 give 28800. When there
            // is no worked day, the result is null.
            var duration = worked.Length == 0 ? null : (int?)worked.Average(d => (int)d.WorkTime);
            // Days that are not work days get no expected duration, presence or difference, since
            // subtracting null gives null.
            var expectedDuration = isWorkDay ? expected : null;
            return new StartEndDetailsItem
            {
                Date = date.ToDateTime(TimeOnly.MinValue),
                DayType = DayWorkTypeInfoModel.Create(date, workFreeDays, additionalWorkDays, rangeService.IsWeekend(date)),
                LeaveType = shouldIncludeLeave ? days.Select(d => d.LeaveType).FirstOrDefault(l => l != null)! : null!,
                StartTime = worked.AverageStartTime(d => d.DayInterval?.Start, dayStartShift)?.ToTimeSpanSeconds().StartTimeSpanToSecondsWithDayStartShift(dayStartShift),
                EndTime = worked.AverageEndTime(d => d.DayInterval?.End, dayStartShift)?.ToTimeSpanSeconds().EndTimeSpanToSecondsWithDayStartShift(dayStartShift),
                AverageActiveTime = worked.Length == 0 ? null : (int)worked.Average(d => d.ActiveTime),
                Duration = duration,
                ExpectedDuration = expectedDuration,
                DurationDiff = duration - expectedDuration,
                ExpectedStartTime = isWorkDay ? presence.Item1 : null,
                ExpectedEndTime = isWorkDay ? presence.Item2 : null,
            };
        }).ToArray();

        // The header gets all summaries and the unfiltered settings, not only the days kept by
        // daysOfWeek.
        return new StartEndDetails
        {
            Items = items,
            Header = StartEndHeader.CreateFromResult(dayStartShift, requiredPresenceFrom, requiredPresenceTo, expectedUserWorkHours, timelineUserIds,
                expectedWorkHoursByUser, expectedPresenceByUser, groupedDayWorkSummaries),
        };
    }
}
