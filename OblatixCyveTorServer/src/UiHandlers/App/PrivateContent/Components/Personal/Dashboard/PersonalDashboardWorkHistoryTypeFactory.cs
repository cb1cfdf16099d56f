using Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

public static class PersonalDashboardWorkHistoryTypeFactory
{
  /// <summary>
  /// Checks run in priority order: leave wins over everything, then future days, then days before
  /// the first activity.
  /// </summary>
  public static PersonalDashboardWorkHistoryType Create(DayWorkSummary ds, DateOnly today)
  {
    if (ds.LeaveType != null)
    {
      return PersonalDashboardWorkHistoryType.Leave;
    }

    if (ds.Date > today)
    {
      return PersonalDashboardWorkHistoryType.NoStatus;
    }

    if (!ds.IsAfterFirstActivityTime)
    {
      return PersonalDashboardWorkHistoryType.NotInsideFirstActiveTime;
    }

    // A weekend or work-free day counts unless it is marked as an additional work day; any work on
    // it counts as achieved, and none leaves it without status.
    if (ds is { AdditionalWorkDay: null, IsWeekend: true } or { AdditionalWorkDay: null, IsWorkFreeDay: true })
    {
      return ds.WorkTime > TimeSpanSeconds.Zero
          ? PersonalDashboardWorkHistoryType.ExpectedWorktimeAchieved
          : PersonalDashboardWorkHistoryType.NoStatus;
    }

    // A required day with no work is Unknown rather than failed; zero overtime counts as achieved.
    if (ds.ShouldBeAtWork)
    {
      if (ds.WorkTime == TimeSpanSeconds.Zero)
      {
        return PersonalDashboardWorkHistoryType.Unknown;
      }

      if (ds.Overtime >= TimeSpanSeconds.Zero)
      {
        return PersonalDashboardWorkHistoryType.ExpectedWorktimeAchieved;
      }

      if (ds.Overtime < TimeSpanSeconds.Zero)
      {
        return PersonalDashboardWorkHistoryType.ExpectedWorktimeNotAchieved;
      }
    }

    // Days not requiring attendance get no status.
    return PersonalDashboardWorkHistoryType.NoStatus;
  }
}
