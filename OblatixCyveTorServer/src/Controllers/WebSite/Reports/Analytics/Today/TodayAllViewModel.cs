/*
 * Builds one row per user for a single day's analytics view. It combines per-user day work
 * summaries, client states, last-active times and per-user presence and work-hour settings. For
 * each user it keeps the days with activity or expected attendance and picks the summary for the
 * requested date. From these it derives a status label and color, start and end times, running
 * stopwatches, work and away durations, and week and month balances. Status and seconds since
 * activity change when date equals today, using local DateTime.Now with a ten-minute grace window.
 */
using Oblatix.CyveTor.Server.ClientStates;
using Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.LastActiveTime;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Today;

public class TodayAllViewModel
{
    public string UserId { get; set; }
    public string UserDisplayName { get; set; }
    public string Status { get; set; }
    public string IconColor { get; set; }
    public int? StartTime { get; set; }
    public int? EndTime { get; set; }
    public bool? IsStartTimeOk { get; set; }
    public int? ExpectedStartTime { get; set; }
    public int? AwayDuringWork { get; set; }
    public int? SecondsSinceLastActiveTime { get; set; }
    public StopwatchViewModel[] Stopwatch { get; set; }
    public int? ExpectedUserWorkHoursInSeconds { get; set; }
    public int? Duration { get; set; }
    public int? DeltaWeek { get; set; }
    public int? DeltaMonth { get; set; }
    public bool? HasOvertime { get; set; }
    public double? PercentAway { get; set; }
    public bool IsUserPresent { get; set; }
    public bool IsUserAbsent { get; set; }
    
    /// <summary>
    /// Emits one model per dictionary key, in the dictionary's enumeration order. Durations and
    /// clock times are whole seconds.
    /// </summary>
    public static TodayAllViewModel[] CreateFromResult(
        DateOnly date, DateOnly today, DateOnly weekStartDate, DateOnly monthStartDate,
        GetLastActiveTimeGroup[] lastActiveTimeResult,
        bool requiredPresenceEnabled, int? requiredPresenceFrom,
        double generalExpectedUserWorkHours,
        ClientState[] clientStates,
        Dictionary<int, Tuple<int, int>> expectedPresenceByUser,
        Dictionary<int, int> expectedWorkHoursByUser,
        Dictionary<ServerUser, DayWorkSummary[]> dayWorkSummaryMapWithUsernames,
        Translation translation
    )
    {
        // Calculate expected work hours in seconds.
        var generalExpectedUserWorkHoursInSeconds = Convert.ToInt32(TimeSpan.FromHours(generalExpectedUserWorkHours).TotalSeconds);
        
        return dayWorkSummaryMapWithUsernames
            .Select(pair =>
            {
                // Only these filtered days feed daySummary and the week and month sums. The leave
                // type below reads the unfiltered pair.Value, so a leave day with no activity
                // still reports its leave.
                var dayWorkSummaries = pair.Value
                    .Where(summary => summary.ActiveTime > TimeSpanSeconds.Zero || summary.ShouldBeAtWork)
                    .ToArray();

                var model = new TodayAllViewModel();
                // SingleOrDefault throws if two kept summaries share the date.
                var daySummary = dayWorkSummaries.SingleOrDefault(summary => summary.Date == date);

                // User information
                model.UserId = pair.Key.UserId.ToString();
                model.UserDisplayName = pair.Key.DisplayName;
                
                // Calculate status
                var leaveType = pair.Value.SingleOrDefault(summary => summary.Date == date)?.LeaveType;
                var status = GetUserDayState(date, today, daySummary);
                {
                    // Precedence is leave name, then the "presentAtWork" translation for an active
                    // past date, then the key userDayStateOptions.<state>, e.g.
                    // userDayStateOptions.away. A missing key gives null.
                    model.Status = leaveType is not null
                        ? leaveType.Name
                        : (status.ToString() == UserDayState.Active.ToString() && !date.Equals(today)
                            ? translation.Mapper.GetValueOrDefault("presentAtWork")
                            : translation.Mapper.GetValueOrDefault($"userDayStateOptions.{status.ToString().ToLowerInvariant()}")
                        );
                }
                // For example, an absent user without leave gets var(--status-absent-background).
                model.IconColor = leaveType is not null ? leaveType.Color : $"var(--status-{status.ToString().ToLowerInvariant()}-background)";
                model.IsUserAbsent = status.ToString() == UserDayState.Absent.ToString();
                // A user on leave is neither present nor, unless there is no day interval, absent.
                model.IsUserPresent = !model.IsUserAbsent && leaveType is null;
                
                // Calculate start time.
                var requiredPresence = CustomWorkTimeSettingsHelper.GetRequiredPresenceForUser(pair.Key.UserId, requiredPresenceFrom, null, expectedPresenceByUser);
                // Item1 is compared directly with StartTime, so both are seconds from the start of
                // the day.
                model.ExpectedStartTime = requiredPresenceEnabled ? requiredPresence.Item1 : null;
                model.StartTime = daySummary?.DayInterval is not null ? (int)daySummary.DayInterval.Start.ToTimeSpanSeconds() : null;
                model.EndTime = daySummary?.DayInterval is not null ? (int)daySummary.DayInterval.End.ToTimeSpanSeconds() : null;
                // Defaults to true when either value is missing. A start of 29000 against an
                // expected 30600 gives true.
                model.IsStartTimeOk = model.StartTime is not null && model.ExpectedStartTime is not null
                    ? model.StartTime <= model.ExpectedStartTime
                    : true;

                // Running stopwatch.
                model.Stopwatch = clientStates.Where(clientState => clientState.UserId == pair.Key.UserId).Select(clientState => new StopwatchViewModel(clientState.StopwatchState)).ToArray();
            
                // Duration
                model.Duration = daySummary?.WorkTime is not null ? (int)daySummary.WorkTime : null;
                
                // Duration expected.
                model.ExpectedUserWorkHoursInSeconds = CustomWorkTimeSettingsHelper.GetExpectedDurationForUser(pair.Key.UserId, expectedWorkHoursByUser) ?? generalExpectedUserWorkHoursInSeconds;
                
                // Away time.
                model.AwayDuringWork = daySummary?.AwayTime is not null ? (int)daySummary.AwayTime : null;
                // Away time of 1800 against a duration of 27000 gives 6.666…, which rounds to 6.7.
                model.PercentAway = model.AwayDuringWork is not null && model.Duration is not null
                    ? Math.Round(model.AwayDuringWork.Value / ((double)model.Duration) * 100, 1)
                    : null;
                
                // Time since last activity.
                var userIdAsString = pair.Key.UserId.ToString();
                // Single throws if the result holds more than one group for this user.
                if (lastActiveTimeResult.Any(group => group.GroupId == userIdAsString))
                {
                    var lastActiveTime = lastActiveTimeResult.Single(group => group.GroupId == userIdAsString);
                    model.SecondsSinceLastActiveTime = GetSecondsSinceLastActiveTime(date, today, lastActiveTime.LastActiveTime);
                }
                
                // Calculate delta week and delta month work.
                var weekWork = dayWorkSummaries.Where(summary => summary.Date >= weekStartDate && summary.Date != today).ToArray();
                var monthWork = dayWorkSummaries.Where(summary => summary.Date >= monthStartDate && summary.Date != today).ToArray();
                var sumWeekExpected = (int)weekWork.Sum(summary => summary.ExpectedWorkTime);
                var sumMonthExpected = (int)monthWork.Sum(summary => summary.ExpectedWorkTime);
                var sumWeek = (int)weekWork.Sum(summary => summary.WorkTime);
                var sumMonth = (int)monthWork.Sum(summary => summary.WorkTime);
                // Positive values mean work above expectation. For example, 30000 worked against
                // 28800 expected gives +1200.
                model.DeltaWeek = sumWeek - sumWeekExpected;
                model.DeltaMonth = sumMonth - sumMonthExpected;
                
                // Calculate if today is an overtime.
                model.HasOvertime = requiredPresenceEnabled
                    && model.ExpectedUserWorkHoursInSeconds > 0
                    && (model.Duration - model.ExpectedUserWorkHoursInSeconds) > 0;
                
                // HasOvertime is false unless required presence is on and the expected seconds are
                // positive. A null Duration makes the lifted comparison false.
                return model;
            })
            .ToArray();
    }

    /// <summary>
    /// Returns null for past dates or with no recorded activity. Activity within the last ten
    /// minutes counts as 0. Otherwise it returns the elapsed seconds, e.g. 25 minutes ago gives
    /// 1500.
    /// </summary>
    private static int? GetSecondsSinceLastActiveTime(DateOnly date, DateOnly today, DateTime? lastActiveTime)
    {
        if (!lastActiveTime.HasValue || date != today) return null;
        if (DateTime.Now.AddMinutes(-10) < lastActiveTime) return 0;
        return Convert.ToInt32((DateTime.Now - lastActiveTime.Value).TotalSeconds);
    }

    /// <summary>
    /// With no day interval the user is Absent, and any past date with an interval is Active. For
    /// today, the user is Away once now minus ten minutes reaches the interval end's time of day.
    /// With an end of 14:00, 14:05 still gives Active and 14:15 gives Away.
    /// </summary>
    private static UserDayState GetUserDayState(DateOnly date, DateOnly today, DayWorkSummary daySummary)
    {
        if (daySummary?.DayInterval == null) return UserDayState.Absent;
        if (date != today) return UserDayState.Active;
        var time = DateTime.Now.AddMinutes(-10);
        if (time.TimeOfDay >= daySummary.DayInterval.End.ToTimeSpan()) return UserDayState.Away;
        return UserDayState.Active;
    }
}
