using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Shared.TimeSheet;

/// <summary>
/// How the time of a timesheet row is split into partial totals.
/// </summary>
public enum TotalType
{
    None,
    Day,
    Week,
    Month,
}

public enum RoundingOption
{
    Nearest,
    Up,
    Down,
}

/// <summary>
/// The range a scheduled timesheet covers, before the day it is sent.
/// </summary>
public enum TimesheetDateRangeType
{
    PreviousDay,
    PreviousWeek,
    PreviousMonth,
}

/// <summary>
/// Whose time a timesheet shows: a team, or a user with, when set, only one of the user's devices.
/// </summary>
public record TimesheetDataSource(int? TeamId, int? UserId, string? EnvironmentId);

public record TimesheetRounding(TimeSpanSeconds Accuracy, RoundingOption Type, bool NeverRoundToZero, bool IncludeNotRounded)
{
    /// <summary>
    /// Rounds to a multiple of the accuracy; with NeverRoundToZero some time never rounds to none.
    /// </summary>
    public long Round(long seconds)
    {
        var accuracy = Math.Max(1, Accuracy.TotalSeconds);
        var rounded = Type switch
        {
            RoundingOption.Up => (seconds + accuracy - 1) / accuracy * accuracy,
            RoundingOption.Down => seconds / accuracy * accuracy,
            _ => (seconds + accuracy / 2) / accuracy * accuracy,
        };
        return rounded == 0 && seconds > 0 && NeverRoundToZero ? accuracy : rounded;
    }
}

public record TimesheetParameters(
    TimesheetDataSource[] DataSources,
    TimesheetDateRangeType DateRangeType,
    IColumnOption[] Columns,
    TotalType TotalBy,
    bool IncludeNotes,
    TimesheetRounding? Rounding,
    string? Filter,
    bool OnlyBillable);
