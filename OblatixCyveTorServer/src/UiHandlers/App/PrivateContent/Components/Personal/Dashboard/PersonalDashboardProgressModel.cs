/*
 * Builds the progress data for one day of the personal dashboard: that day's start, end and work
 * time, the required presence bounds shifted by the day-start shift, and statistics over earlier
 * worked days in a 60-day window. Create picks the summary for the given date, filters the other
 * summaries to the window and derives averages only from days with positive work time. Start-time
 * entries cover those worked days, plus the given day when it has work.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.CyveTor.Server.Resources;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

public record PersonalDashboardProgressModel(
    TimeOnlySeconds? StartTime,
    TimeOnlySeconds? EndTime,
    TimeSpanSeconds? ExpectedUserWorkHoursInSeconds,
    TimeSpanSeconds? ActiveTimeInSeconds,
    TimeSpanSeconds? RequiredPresenceFromInSeconds,
    TimeSpanSeconds? RequiredPresenceToInSeconds,
    TimeSpanSeconds? AvgWorktime,
    TimeSpanSeconds? LongestAtWork,
    DateOnly? AvgFromDate,
    DateOnly? AvgToDate,
    PersonalDashboardStartTimeModel[] StartTimes
)
{
    /// <summary>
    /// The window covers both ends, so date minus 60 days through date spans 61 days, matching the
    /// inclusive comparisons in Create.
    /// </summary>
    public static Interval<DateOnly> GetDataDateInterval(DateOnly date) => Interval.Create(date.AddDays(-60), date);

    public static PersonalDashboardProgressModel Create(
        DateOnly date,
        DayStartShift dayStartShift,
        TimeSpanSeconds? expectedUserWorkHoursInSeconds,
        TimeOnly? requiredStartTimeOfDay,
        TimeOnly? requiredEndTimeOfDay,
        DayWorkSummary[] daySummaries
    )
    {
        var interval = GetDataDateInterval(date);
        // First throws when no summary has this date, so callers must pass the day itself in
        // daySummaries.
        var currentDaySummary = daySummaries.First(a => a.Date == date);
        // The given day is excluded so today's partial work does not affect the averages or the
        // longest day.
        var summaries = daySummaries.Where(a => a != currentDaySummary && a.Date >= interval.Start &&
                                                a.Date <= interval.End).ToArray();
        TimeOnlySeconds? startTime = currentDaySummary.DayInterval?.Start;
        TimeOnlySeconds? endTime = currentDaySummary.DayInterval?.End;
        // Work time is reported as null when the day has no interval, whatever WorkTime holds.
        TimeSpanSeconds? currentDayWorkTime = currentDaySummary.DayInterval is null
            ? null
            : currentDaySummary.WorkTime;
        // Both required bounds go through the same shifted-start conversion.
        TimeSpanSeconds? requiredPresenceFromInSeconds = requiredStartTimeOfDay.HasValue
            ? (TimeSpanSeconds)TimeShiftHelper.AsShiftedStartTime(requiredStartTimeOfDay.Value.ToTimeSpan(), dayStartShift)
            : null;
        TimeSpanSeconds? requiredPresenceToInSeconds = requiredEndTimeOfDay.HasValue
            ? (TimeSpanSeconds)TimeShiftHelper.AsShiftedStartTime(requiredEndTimeOfDay.Value.ToTimeSpan(), dayStartShift)
            : null;
        DayWorkSummary[] workedDaySummaries = summaries.Where(a => a.WorkTime > TimeSpanSeconds.Zero).ToArray();
        TimeSpanSeconds? avgWorktime = null;
        TimeSpanSeconds? longest = null;
        DateOnly? avgFromDate = null;
        DateOnly? avgToDate = null;
        // Average and Max throw on an empty sequence, so all four statistics stay null without
        // worked days; for example, 7h and 9h give an average of 8h and a longest of 9h.
        if (workedDaySummaries.Length > 0)
        {
            avgWorktime = (TimeSpanSeconds)workedDaySummaries.Average(a => a.WorkTime);
            longest = workedDaySummaries.Max(a => a.WorkTime);
            avgFromDate = workedDaySummaries.Min(a => (DateOnly?)a.Date);
            avgToDate = workedDaySummaries.Max(a => (DateOnly?)a.Date);
        }

        // The given day is appended after the history, and only when it has positive work time.
        IEnumerable<DayWorkSummary> displaySummaries = currentDaySummary.WorkTime > TimeSpanSeconds.Zero
            ? workedDaySummaries.Concat(new[] { currentDaySummary })
            : workedDaySummaries;
        PersonalDashboardStartTimeModel[] startTimes = displaySummaries.Select(PersonalDashboardStartTimeModel.Create)
            .ToArray();

        return new PersonalDashboardProgressModel(
            startTime,
            endTime,
            expectedUserWorkHoursInSeconds,
            currentDayWorkTime,
            requiredPresenceFromInSeconds,
            requiredPresenceToInSeconds,
            avgWorktime,
            longest,
            avgFromDate,
            avgToDate,
            startTimes
        );
    }
}
