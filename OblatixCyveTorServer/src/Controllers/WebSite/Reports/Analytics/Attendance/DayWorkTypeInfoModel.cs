using Oblatix.CyveTor.Server.WorkFreeDays;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;

public enum DayWorkType
{
    WorkDay,
    WorkFreeDay,
    Weekend,
}

/// <summary>
/// What kind of day a date is, with the name the calendar gives it.
/// </summary>
public record DayWorkTypeInfoModel(DayWorkType Type, string? Name)
{
    /// <summary>
    /// An additional work day is a work day, else a work-free day is one, else a weekend day is one.
    /// </summary>
    public static DayWorkTypeInfoModel Create(DateOnly date, IReadOnlyDictionary<DateOnly, WorkDayWithName> workFreeDays,
        IReadOnlyDictionary<DateOnly, WorkDayWithName> additionalWorkDays, bool isWeekend) =>
        additionalWorkDays.TryGetValue(date, out var additional) ? new(DayWorkType.WorkDay, additional.Name)
        : workFreeDays.TryGetValue(date, out var workFree) ? new(DayWorkType.WorkFreeDay, workFree.Name)
        : new(isWeekend ? DayWorkType.Weekend : DayWorkType.WorkDay, null);
}
