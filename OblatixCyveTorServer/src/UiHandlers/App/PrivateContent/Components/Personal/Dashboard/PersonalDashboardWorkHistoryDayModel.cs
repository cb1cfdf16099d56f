/*
 * Builds the personal dashboard work history as a model for each day plus week and month totals
 * grouped from those day models. PersonalDashboardWorkHistoryModel.Create is the entry point. It
 * needs one DayWorkSummary for every date in the window from GetDataDateInterval. Each day model
 * gets a link type from GetLinkType and a status from PersonalDashboardWorkHistoryTypeFactory.
 * Period models sum their days' work, expected work and overtime, then judge whether the expected
 * time was met.
 */
using System.Security.Principal;
using Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.WorkFreeDays;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

public enum PersonalDashboardLinkType
{
  None = 0,
  Timeline,
  Summary
}

/// <summary>
/// Holds the date and name of a work-free or additional work day. Create maps a null source to null
/// rather than to an empty model.
/// </summary>
public record WorkFreeDayModel(DateOnly? Date, string? Name)
{
  public static WorkFreeDayModel? Create(WorkDayWithName? workFreeDay)
  {
    return workFreeDay == null
        ? null
        : new WorkFreeDayModel(workFreeDay.Date, workFreeDay.Name);
  }
}

public record PersonalDashboardWorkHistoryDayModel(
    DateOnly Date,
    DateOnly? FirstActiveDate,
    DateOnly Today,
    DayOfWeek FirstDayOfWeek,
    TimeSpanSeconds ExpectedWorkTime,
    WorkInterval? FirstActivityTime,
    WorkInterval? WorkIntervalTime,
    WorkInterval? WorkTimeRules,
    TimeSpanSeconds WorkTime,
    TimeSpanSeconds Overtime,
    WorkFreeDayModel? AdditionalWorkDay,
    WorkFreeDayModel? WorkFreeDay2,
    bool IsAfterFirstActivityTime,
    bool IsWorkFreeDay,
    bool IsWeekend,
    PersonalDashboardLinkType LinkType,
    bool ShouldBeAtWork,
    PersonalDashboardWorkHistoryType DayStatus,
    UserNameAndColorPair[] UserNames,
    WorkInterval? WorkingSchedule,
    LeaveType? LeaveType)
{
  public static PersonalDashboardWorkHistoryDayModel Create(DayWorkSummary workSummary,
      DateOnly? firstActiveDate,
      DateOnly today)
  {
    // The resolved interval is used only to choose the link type. The raw WorkIntervalTime and
    // rules are still passed through unchanged.
    var interval = workSummary.WorkIntervalTime.GetInterval(workSummary.ExpectedWorkingTimeRules);

    return new PersonalDashboardWorkHistoryDayModel(workSummary.Date,
        firstActiveDate,
        today,
        workSummary.FirstDayOfWeek,
        workSummary.ExpectedWorkTime,
        workSummary.FirstActivityTime,
        workSummary.WorkIntervalTime,
        workSummary.ExpectedWorkingTimeRules,
        workSummary.WorkTime,
        workSummary.Overtime,
        WorkFreeDayModel.Create(workSummary.AdditionalWorkDay),
        WorkFreeDayModel.Create(workSummary.WorkFreeDay),
        workSummary.IsAfterFirstActivityTime,
        workSummary.IsWorkFreeDay,
        workSummary.IsWeekend,
        GetLinkType(workSummary.Date, today, interval),
        workSummary.ShouldBeAtWork,
        PersonalDashboardWorkHistoryTypeFactory.Create(workSummary, today),
        workSummary.UserNameAndColorPairs,
        workSummary.WorkingScheduleSetup,
        workSummary.LeaveType);
  }

  /// <summary>
  /// A day has no link when there is no interval, or when the interval starts and ends on different
  /// calendar dates, such as 22:00 to 02:00. Otherwise the current day links to the timeline and
  /// any other day links to the summary.
  /// </summary>
  public static PersonalDashboardLinkType GetLinkType(DateOnly date, DateOnly clockToday, WorkInterval? interval)
  {
    if (interval == null || interval.Value.Start.Date != interval.Value.End.Date)
    {
      return PersonalDashboardLinkType.None;
    }

    if (date == clockToday)
    {
      return PersonalDashboardLinkType.Timeline;
    }

    return PersonalDashboardLinkType.Summary;
  }
}

public record PersonalDashboardWorkHistoryPeriodModel(PersonalDashboardWorkHistoryPeriod PersonalDashboardWorkHistoryPeriod,
    DateOnly From,
    DateOnly To,
    TimeSpanSeconds WorkTime,
    TimeSpanSeconds ExpectedWorkTime,
    TimeSpanSeconds Overtime,
    bool? IsOk)
{
  public static PersonalDashboardWorkHistoryPeriodModel Create(DateOnly date,
      PersonalDashboardWorkHistoryPeriod personalDashboardWorkHistoryPeriod,
      bool expectedWorkTimeEnabled,
      DateOnly from,
      DateOnly to,
      IEnumerable<PersonalDashboardWorkHistoryDayModel> orderedDays)
  {
    var workTime = TimeSpanSeconds.Zero;
    var expectedWorkTime = TimeSpanSeconds.Zero;
    var overtime = TimeSpanSeconds.Zero;

    foreach (var day in orderedDays)
    {
      workTime += day.WorkTime;
      expectedWorkTime += day.ExpectedWorkTime;
      overtime += day.Overtime;
    }

    // The result is null when the reference date lies before the period start. When expected work
    // time is disabled, every other period counts as ok. Otherwise the work time must reach the
    // summed expected time: 38h worked against 40h expected gives false.
    bool? isOk = date < from ? null : !expectedWorkTimeEnabled || workTime >= expectedWorkTime;

    return new PersonalDashboardWorkHistoryPeriodModel(personalDashboardWorkHistoryPeriod,
        from,
        to,
        workTime,
        expectedWorkTime,
        overtime,
        isOk);
  }
}

public record PersonalDashboardWorkHistoryModel(
    DateOnly From,
    DateOnly To,
    PersonalDashboardWorkHistoryDayModel[] Days,
    PersonalDashboardWorkHistoryPeriodModel[] Weeks,
    PersonalDashboardWorkHistoryPeriodModel[] Months)
{
  public static Interval<DateOnly> GetDataDateInterval(DateOnly date)
  {
    // For 15 March the window is 1 January to 31 March: take the month end, go back two months to
    // 31 January, then take that month's start.
    return Interval.Create(date.MonthEnd().AddMonths(-2).MonthStart(), date.MonthEnd());
  }

  public static PersonalDashboardWorkHistoryModel Create(DateOnly date,
      DateOnly? firstActiveDate,
      DayWorkSummary[] daySummaries,
      DateOnly today,
      DayOfWeek firstDayOfWeek,
      TimeSpanSeconds? expectedWorkTime)
  {
    var interval = GetDataDateInterval(date);

    // ToDictionary throws on duplicate dates. The lookup below throws if any date in the window
    // has no summary.
    var daySummaryByDate = daySummaries.ToDictionary(a => a.Date);

    var from = interval.Start;

    var to = interval.End.MonthEnd();

    var days = interval.Start
        .Through(interval.End)
        .Select(a => daySummaryByDate[a])
        .Select(a => PersonalDashboardWorkHistoryDayModel.Create(a, firstActiveDate, today))
        .ToArray();

    // Weeks are clipped to the window, so a week straddling 1 January starts at from and one
    // crossing the window end stops at to. Grouping by the clipped pair makes each partial week
    // its own period.
    var weeks = GetPeriodModels(PersonalDashboardWorkHistoryPeriod.Week,
        a => (start: DateOnlyHelper.Max(a.Date.WeekStart(firstDayOfWeek), from),
            end: DateOnlyHelper.Min(a.Date.WeekEnd(firstDayOfWeek), to)));

    var months = GetPeriodModels(PersonalDashboardWorkHistoryPeriod.Month,
        a => (start: a.Date.MonthStart(), end: a.Date.MonthEnd()));

    return new PersonalDashboardWorkHistoryModel(from, to, days, weeks, months);

    // This local function reads the captured days, date and expectedWorkTime. GroupBy keeps keys
    // in first-appearance order and days in their original order, so periods come out
    // chronologically.
    PersonalDashboardWorkHistoryPeriodModel[] GetPeriodModels(PersonalDashboardWorkHistoryPeriod period,
        Func<PersonalDashboardWorkHistoryDayModel, (DateOnly start, DateOnly end)> getPeriod)
    {
      return days
          .GroupBy(getPeriod)
          .Select(g => PersonalDashboardWorkHistoryPeriodModel.Create(date,
              period,
              expectedWorkTime.HasValue,
              g.Key.start,
              g.Key.end,
              g))
          .ToArray();
    }
  }
}
