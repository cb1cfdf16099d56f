/*
 * Gives each day one dashboard status by checking rules in a fixed priority: leave first, then
 * future dates, then days before the first activity time, then weekends or free days without an
 * additional work day, and last the days the user should be at work.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

public static class PersonalDashboardWorkHistoryTypeFactory
{
  public static PersonalDashboardWorkHistoryType Create(DayWorkSummary daySummary, DateOnly today)
  {
    if (daySummary.LeaveType != null)
    {
      return PersonalDashboardWorkHistoryType.Leave;
    }

    if (daySummary.Date > today)
    {
      return PersonalDashboardWorkHistoryType.NoStatus;
    }

    if (!daySummary.IsAfterFirstActivityTime)
    {
      return PersonalDashboardWorkHistoryType.NotInsideFirstActiveTime;
    }

    // A weekend or free day counts as achieved if any work was logged, since nothing was expected.
    // An additional work day skips this check and is judged like a normal day.
    if (daySummary is { AdditionalWorkDay: null, IsWeekend: true } or { AdditionalWorkDay: null, IsWorkFreeDay: true })
    {
      return daySummary.WorkTime > TimeSpanSeconds.Zero
          ? PersonalDashboardWorkHistoryType.ExpectedWorktimeAchieved
          : PersonalDashboardWorkHistoryType.NoStatus;
    }

    // With no work logged the status is Unknown rather than not achieved. Any other day that falls
    // through gets NoStatus.
    if (daySummary.ShouldBeAtWork)
    {
      if (daySummary.WorkTime == TimeSpanSeconds.Zero)
      {
        return PersonalDashboardWorkHistoryType.Unknown;
      }

      if (daySummary.Overtime >= TimeSpanSeconds.Zero)
      {
        return PersonalDashboardWorkHistoryType.ExpectedWorktimeAchieved;
      }

      if (daySummary.Overtime < TimeSpanSeconds.Zero)
      {
        return PersonalDashboardWorkHistoryType.ExpectedWorktimeNotAchieved;
      }
    }

    return PersonalDashboardWorkHistoryType.NoStatus;
  }
}
