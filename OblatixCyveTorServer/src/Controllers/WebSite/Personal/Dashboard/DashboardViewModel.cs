using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Dashboard;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;

/// <summary>
/// The analytics dashboard of a range: attendance on work days, work time against the expected hours, late arrivals
/// and early leaves against the required presence, the average day and the top achievers. Times are in seconds; start
/// and end times are seconds from the midnight that starts the shifted day. A null value means there was nothing to count.
/// </summary>
public class DashboardViewModel
{
    public int NoOfAllUsers { get; set; }
    public DateTime[] WeekendDays { get; set; } = [];
    public DateOnly[] WorkFreeDays { get; set; } = [];
    public DateOnly[] WorkTotalDays { get; set; } = [];
    public double? PercentWorkdaysWorked { get; set; }
    public int? NoOfWorkDaysWorked { get; set; }
    public int? NoOfWorkDaysNotWorked { get; set; }
    public long? ActualWorkTime { get; set; }
    public long? Overtime { get; set; }
    public long? RequiredWorkTime { get; set; }
    public double? PercentHoursWorked { get; set; }
    public int? NoOfWorkedLessThanRequiredTimeDays { get; set; }
    public int? NoOfWorkedLessThanRequiredTimeUsers { get; set; }
    public UserNoOfDays[] WorkedLessThanRequiredTimeDaysByUsers { get; set; } = [];
    public int? NoOfLateArrivalDays { get; set; }
    public int? NoOfLateArrivalUsers { get; set; }
    public UserNoOfDays[] LateArrivalDaysByUsers { get; set; } = [];
    public int? NoOfEarlyLeaveDays { get; set; }
    public int? NoOfEarlyLeaveUsers { get; set; }
    public UserNoOfDays[] EarlyLeaveDaysByUsers { get; set; } = [];
    public long? AvgStartTime { get; set; }
    public long? AvgEndTime { get; set; }
    public long? AvgDuration { get; set; }
    public long? AvgActive { get; set; }
    public long? AvgAway { get; set; }
    public double? AvgNoOfInteruptions { get; set; }
    public TopAchiever? MostOnTheJob { get; set; }
    public TopAchiever? LeastAway { get; set; }
    public TopAchiever? EarliestPerson { get; set; }
    public TopAchiever? LatestToGoHome { get; set; }

    /// <param name="expectedHours">Null when expected work hours are off: no required time nor overtime then.</param>
    /// <param name="requiredPresenceFrom">The required start, shifted seconds; per-user presence replaces it.</param>
    /// <param name="isFuture">The range has no past day yet: nothing is owed.</param>
    public static DashboardViewModel CreateFromResult(DateOnly from, DateOnly to, DateOnly today, Dictionary<ServerUser, DayWorkSummary[]> result,
        double? expectedHours, int requiredPresenceFrom, int requiredPresenceTo, DayStartShift dayStartShift, RangeService rangeService,
        Dictionary<int, Tuple<int, int>> expectedPresenceByUser, bool isFuture)
    {
        // Every date from to to inclusive, used for the day-kind lists; the statistics below use
        // only days up to today.
        var dates = from.Through(to).ToArray();
        // Flattened into (user, day) pairs. Days outside the range or after today are dropped, so
        // a range ending in the future counts only up to today.
        var days = result.SelectMany(r => r.Value.Where(d => d.Date >= from && d.Date <= to && d.Date <= today).Select(d => (User: r.Key, Day: d))).ToArray();
        var shouldWork = days.Where(d => d.Day.ShouldBeAtWork).ToArray();
        var worked = days.Where(d => d.Day.DayInterval != null).ToArray();
        var model = new DashboardViewModel
        {
            NoOfAllUsers = result.Count,
            WeekendDays = rangeService.GetWeekendDays(from, to),
            WorkFreeDays = dates.Where(d => rangeService.IsWorkFreeDay(d)).ToArray(),
            WorkTotalDays = dates.Where(rangeService.IsWorkDay).ToArray(),
        };
        // Attendance stays null when no user should have been at work. E.g. 20 should-work days
        // with 15 worked give 15, 5 and 75.0.
        if (shouldWork.Length > 0)
        {
            model.NoOfWorkDaysWorked = shouldWork.Count(d => d.Day.DayInterval != null);
            model.NoOfWorkDaysNotWorked = shouldWork.Length - model.NoOfWorkDaysWorked;
            model.PercentWorkdaysWorked = 100.0 * model.NoOfWorkDaysWorked / shouldWork.Length;
        }

        // Actual work time is always set and sums every day, work day or not.
        model.ActualWorkTime = (long)days.Sum(d => d.Day.WorkTime);
        // Required time and overtime only when expected hours are on and the range has a past day.
        // E.g. 108000 worked against 115200 required gives overtime -7200 and 93.75 percent.
        if (expectedHours != null && !isFuture)
        {
            model.RequiredWorkTime = (long)days.Sum(d => d.Day.ExpectedWorkTime);
            model.Overtime = model.ActualWorkTime - model.RequiredWorkTime;
            // The percent stays null when nothing was required, which avoids dividing by zero.
            model.PercentHoursWorked = model.RequiredWorkTime > 0 ? 100.0 * model.ActualWorkTime / model.RequiredWorkTime : null;
            (model.NoOfWorkedLessThanRequiredTimeDays, model.NoOfWorkedLessThanRequiredTimeUsers, model.WorkedLessThanRequiredTimeDaysByUsers) =
                CountByUsers(shouldWork.Where(d => d.Day.DayInterval != null && d.Day.WorkTime < d.Day.ExpectedWorkTime));
        }

        // Late and early are counted on the work days worked, against the user's own required presence where set.
        var workedWorkDays = worked.Where(d => d.Day.ShouldBeAtWork).ToArray();
        (model.NoOfLateArrivalDays, model.NoOfLateArrivalUsers, model.LateArrivalDaysByUsers) = CountByUsers(workedWorkDays.Where(d =>
            Start(d.Day) > CustomWorkTimeSettingsHelper.GetRequiredPresenceForUser(d.User.UserId, requiredPresenceFrom, requiredPresenceTo, expectedPresenceByUser).Item1));
        (model.NoOfEarlyLeaveDays, model.NoOfEarlyLeaveUsers, model.EarlyLeaveDaysByUsers) = CountByUsers(workedWorkDays.Where(d =>
            End(d.Day) < CustomWorkTimeSettingsHelper.GetRequiredPresenceForUser(d.User.UserId, requiredPresenceFrom, requiredPresenceTo, expectedPresenceByUser).Item2));

        // Average throws on an empty sequence, so return here with the averages and top achievers
        // left null.
        if (worked.Length == 0)
        {
            return model;
        }

        // Averages run over all worked days, including worked days off, and are truncated to whole
        // seconds.
        model.AvgStartTime = (long)worked.Average(d => Start(d.Day));
        model.AvgEndTime = (long)worked.Average(d => End(d.Day));
        model.AvgDuration = (long)worked.Average(d => d.Day.WorkTime);
        model.AvgActive = (long)worked.Average(d => d.Day.ActiveTime);
        model.AvgAway = (long)worked.Average(d => d.Day.AwayTime);
        model.AvgNoOfInteruptions = worked.Average(d => d.Day.Interruptions);

        // MaxBy and MinBy keep the first user on a tie. MostOnTheJob uses the total work time, the
        // others use per-day averages.
        var byUser = worked.GroupBy(d => d.User).ToArray();
        model.MostOnTheJob = Top(byUser.MaxBy(u => u.Sum(d => (long)d.Day.WorkTime))!, u => u.Sum(d => (long)d.Day.WorkTime));
        model.LeastAway = Top(byUser.MinBy(u => u.Average(d => d.Day.AwayTime))!, u => (long)u.Average(d => d.Day.AwayTime));
        model.EarliestPerson = Top(byUser.MinBy(u => u.Average(d => Start(d.Day)))!, u => (long)u.Average(d => Start(d.Day)));
        model.LatestToGoHome = Top(byUser.MaxBy(u => u.Average(d => End(d.Day)))!, u => (long)u.Average(d => End(d.Day)));
        return model;

        // Only called on worked days, so DayInterval is set. Times are seconds from the start of
        // the shifted day.
        int Start(DayWorkSummary day) => day.DayInterval!.Start.ToTimeSpanSeconds().StartTimeSpanToSecondsWithDayStartShift(dayStartShift);

        int End(DayWorkSummary day) => day.DayInterval!.End.ToTimeSpanSeconds().EndTimeSpanToSecondsWithDayStartShift(dayStartShift);
    }

    private static TopAchiever Top(IGrouping<ServerUser, (ServerUser User, DayWorkSummary Day)> user, Func<IGrouping<ServerUser, (ServerUser User, DayWorkSummary Day)>, long> value) =>
        new() { Name = user.Key.DisplayName, Value = value(user) };

    /// <summary>
    /// Returns total days, number of users, and per-user counts with most days first. No days give
    /// 0, 0 and an empty array, not nulls.
    /// </summary>
    private static (int?, int?, UserNoOfDays[]) CountByUsers(IEnumerable<(ServerUser User, DayWorkSummary Day)> days)
    {
        var byUsers = days.GroupBy(d => d.User).Select(g => new UserNoOfDays { Name = g.Key.DisplayName, NoOfDays = g.Count() })
            .OrderByDescending(u => u.NoOfDays).ToArray();
        return (byUsers.Sum(u => u.NoOfDays), byUsers.Length, byUsers);
    }
}
