using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.WorkFreeDays;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;

/// <summary>
/// Makes the work calendar of the current settings scope.
/// </summary>
public class RangeServiceProvider(GlobalAppSettings globalAppSettings, WorkFreeDaysService workFreeDaysService)
{
    public RangeService Create()
    {
        var settings = globalAppSettings.GetSnapshot();
        var workFreeDays = workFreeDaysService.ReadCachedWorkFreeDays()
            .Concat(settings.GetWorkFreeDays().Values)
            .DistinctBy(a => a.Date)
            .ToDictionary(a => a.Date);
        return new RangeService(settings.GetWeekendDays().ToHashSet(), workFreeDays, settings.GetAdditionalWorkDays());
    }
}

/// <summary>
/// The work calendar: weekend days of the week, work-free days, and additional work days that are
/// worked although they fall on a weekend or a work-free day.
/// </summary>
public class RangeService(
    IReadOnlySet<DayOfWeek> weekendDays,
    IReadOnlyDictionary<DateOnly, WorkDayWithName> workFreeDays,
    IReadOnlyDictionary<DateOnly, WorkDayWithName> additionalWorkDays)
{
    public IReadOnlyDictionary<DateOnly, WorkDayWithName> WorkFreeDays { get; } = workFreeDays;

    public IReadOnlyDictionary<DateOnly, WorkDayWithName> AdditionalWorkDays { get; } = additionalWorkDays;

    public bool IsWeekend(DateOnly date) => weekendDays.Contains(date.DayOfWeek);

    public bool IsWeekend(DateTime date) => IsWeekend(date.ToDateOnly());

    /// <summary>
    /// A work-free day not made an additional work day; with <paramref name="includeWeekends" />, also such a weekend day.
    /// </summary>
    public bool IsWorkFreeDay(DateOnly date, bool includeWeekends = false) =>
        !AdditionalWorkDays.ContainsKey(date) && (WorkFreeDays.ContainsKey(date) || includeWeekends && IsWeekend(date));

    public bool IsWorkDay(DateOnly date) => !IsWorkFreeDay(date, true);

    public DateTime[] GetWeekendDays(DateOnly from, DateOnly to) =>
        from.Through(to).Where(IsWeekend).Select(a => a.ToDateTime()).ToArray();

    /// <summary>
    /// Seconds from a start to an end time of day; an end before the start is on the next day.
    /// </summary>
    public static int? GetDuration(TimeSpan? start, TimeSpan? end)
    {
        if (start == null || end == null)
        {
            return null;
        }

        var seconds = (int)(end.Value - start.Value).TotalSeconds;
        return seconds < 0 ? seconds + 86400 : seconds;
    }

    public static int? GetDuration(TimeSpanSeconds start, TimeSpanSeconds end) => GetDuration((TimeSpan)start, (TimeSpan)end);
}
