namespace Oblatix.CyveTor.Shared.Reporting.ReportQueries;

/// <summary>
/// What a report's rows are: everything in one row, a team, a user, or a user's device (timeline environment).
/// </summary>
public enum GroupByUnit
{
    None = 0,
    All = None,
    Team = 1,
    User = 2,
    Device = 3,
    Day = 4,
}

/// <summary>
/// The periods a report over time is cut into.
/// </summary>
public enum GroupByTime
{
    Day = 0,
    Week = 1,
    Month = 2,
    Year = 3,
}

public static class DaysOfWeek
{
    public static readonly DayOfWeek[] All = Enum.GetValues<DayOfWeek>();
}
