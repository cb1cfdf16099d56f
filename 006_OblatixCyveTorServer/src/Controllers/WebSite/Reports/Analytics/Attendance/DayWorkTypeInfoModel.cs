using Oblatix.CyveTor.Server.WorkFreeDays;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;

public enum DayWorkType
{
    WorkDay,
    WorkFreeDay,
    Weekend,
}

/// <summary>
/// What kind of day a date is in the work calendar, with the name the calendar gives it.
/// </summary>
public record DayWorkTypeInfoModel(DayWorkType Type, string? Name)
{
    /// <summary>
    /// An additional work day is a work day even on a weekend or a work-free day; a work-free day
    /// on a weekend is a work-free day.
    /// </summary>
    public static DayWorkTypeInfoModel Create(
        DateOnly date,
        IReadOnlyDictionary<DateOnly, WorkDayWithName> workFreeDays,
        IReadOnlyDictionary<DateOnly, WorkDayWithName> additionalWorkDays,
        bool isWeekend)
    {
        if (additionalWorkDays.TryGetValue(date, out var additionalWorkDay))
        {
            return new DayWorkTypeInfoModel(DayWorkType.WorkDay, additionalWorkDay.Name);
        }

        if (workFreeDays.TryGetValue(date, out var workFreeDay))
        {
            return new DayWorkTypeInfoModel(DayWorkType.WorkFreeDay, workFreeDay.Name);
        }

        return new DayWorkTypeInfoModel(isWeekend ? DayWorkType.Weekend : DayWorkType.WorkDay, null);
    }
}
