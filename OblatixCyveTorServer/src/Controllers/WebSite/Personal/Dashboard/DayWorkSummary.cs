using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.WorkFreeDays;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;

/// <summary>
/// One user's working day (shifted by the day start shift): when the user was at the computer, for how long, and what
/// was expected of the day. Work time is the time from the first to the last activity; active time is the time in
/// activities, away time the rest of the work time.
/// </summary>
public class DayWorkSummary
{
    public DateOnly Date { get; init; }

    /// <summary>
    /// The clock times of the first activity's start and the last one's end; null on a day without activity.
    /// </summary>
    public Interval<TimeOnlySeconds>? DayInterval { get; init; }

    public TimeSpanSeconds WorkTime { get; init; }

    public TimeSpanSeconds ActiveTime { get; init; }

    public TimeSpanSeconds AwayTime { get; init; }

    /// <summary>
    /// The breaks between activities within the work time.
    /// </summary>
    public int Interruptions { get; init; }

    public TimeSpanSeconds ExpectedWorkTime { get; init; }

    public TimeSpanSeconds Overtime => WorkTime - ExpectedWorkTime;

    /// <summary>
    /// A work day, on or after the user's first activity, without leave.
    /// </summary>
    public bool ShouldBeAtWork { get; init; }

    public bool IsWeekend { get; init; }

    public bool IsWorkFreeDay { get; init; }

    public WorkDayWithName? WorkFreeDay { get; init; }

    public WorkDayWithName? AdditionalWorkDay { get; init; }

    public bool IsAfterFirstActivityTime { get; init; }

    public LeaveType? LeaveType { get; init; }

    public DayOfWeek FirstDayOfWeek { get; init; }

    /// <summary>
    /// The user's first activity ever.
    /// </summary>
    public WorkInterval? FirstActivityTime { get; init; }

    public WorkInterval? WorkIntervalTime { get; init; }

    /// <summary>
    /// The required presence of the user on this day, where it is set.
    /// </summary>
    public WorkInterval? ExpectedWorkingTimeRules { get; init; }

    public WorkInterval? WorkingScheduleSetup => ExpectedWorkingTimeRules;

    public UserNameAndColorPair[] UserNameAndColorPairs { get; init; } = [];
}

public readonly record struct WorkInterval(DateTime Start, DateTime End);

public static class WorkIntervalExtensions
{
    /// <summary>
    /// The day's work interval, or where there was no work, the interval the rules set.
    /// </summary>
    public static WorkInterval? GetInterval(this WorkInterval? interval, WorkInterval? rules) => interval ?? rules;
}

public record UserNameAndColorPair(string Name, string Color);
