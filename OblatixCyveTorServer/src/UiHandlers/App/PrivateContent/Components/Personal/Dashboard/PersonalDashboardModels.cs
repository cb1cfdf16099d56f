using Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

public enum PersonalDashboardWorkHistoryType
{
    NoStatus = 0,
    Leave,
    NotInsideFirstActiveTime,
    ExpectedWorktimeAchieved,
    ExpectedWorktimeNotAchieved,
    Unknown,
}

public enum PersonalDashboardWorkHistoryPeriod
{
    Week,
    Month,
}

public record PersonalDashboardStartTimeModel(DateOnly Date, TimeOnlySeconds? StartTime, TimeSpanSeconds WorkTime)
{
    public static PersonalDashboardStartTimeModel Create(DayWorkSummary summary) => new(summary.Date, summary.DayInterval?.Start, summary.WorkTime);
}

/// <summary>
/// The chosen day at a glance: its work time against the expected, and the balance of the month up to that day.
/// </summary>
public record PersonalDashboardHeaderModel(DateOnly Date, string UserDisplayName, bool ShouldBeAtWork, LeaveTypeModel? LeaveType,
    TimeSpanSeconds WorkTime, TimeSpanSeconds ExpectedWorkTime, TimeSpanSeconds MonthOvertime)
{
    public static PersonalDashboardHeaderModel Create(DateOnly date, string userDisplayName, DayWorkSummary[] daySummaries)
    {
        var day = daySummaries.First(a => a.Date == date);
        var monthOvertime = daySummaries.Where(a => a.Date >= date.MonthStart() && a.Date <= date).Sum(a => a.Overtime);
        return new(date, userDisplayName, day.ShouldBeAtWork, LeaveTypeModel.Create(day.LeaveType), day.WorkTime, day.ExpectedWorkTime, monthOvertime);
    }
}

/// <summary>
/// The active time of the day and how much of it no tag covers.
/// </summary>
public record PersonalDashboardUntaggedTimeModel(TimeSpanSeconds ActiveTime, TimeSpanSeconds TaggedTime, TimeSpanSeconds UntaggedTime);
