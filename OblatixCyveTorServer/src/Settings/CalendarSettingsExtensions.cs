using Oblatix.CyveTor.Server.WorkFreeDays;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Settings;

/// <summary>
/// Calendar settings read from global app settings with defaults, and written back under fixed
/// keys.
/// </summary>
public static class CalendarSettingsExtensions
{
    /// <summary>
    /// Renaming any of these keys orphans the values already stored under the old key.
    /// </summary>
    private const string FirstDayOfWeekKey = "general.firstDayOfWeek";
    private const string WeekendDaysKey = "general.weekendDays";
    private const string WorkFreeDaysKey = "general.workFreeDays";
    private const string AdditionalWorkDaysKey = "general.additionalWorkDays";

    /// <summary>
    /// Monday unless set.
    /// </summary>
    public static DayOfWeek GetGeneralFirstDayOfWeek(this IGlobalAppSettingsSnapshot settings) => settings.Get<DayOfWeek?>(FirstDayOfWeekKey) ?? DayOfWeek.Monday;

    /// <summary>
    /// Stores the day under its key, where GetGeneralFirstDayOfWeek reads it back.
    /// </summary>
    public static void SetGeneralFirstDayOfWeek(this IGlobalAppSettingsUpdater updater, DayOfWeek firstDayOfWeek) => updater.Update(FirstDayOfWeekKey, firstDayOfWeek);

    /// <summary>
    /// Saturday and Sunday unless set.
    /// </summary>
    public static DayOfWeek[] GetWeekendDays(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<DayOfWeek[]>(WeekendDaysKey) ?? [DayOfWeek.Saturday, DayOfWeek.Sunday];

    /// <summary>
    /// Replaces the stored weekend days as a whole.
    /// </summary>
    public static void SetWeekendDays(this IGlobalAppSettingsUpdater updater, DayOfWeek[] weekendDays) => updater.Update(WeekendDaysKey, weekendDays);

    /// <summary>
    /// Days off such as public holidays, by date.
    /// </summary>
    public static IReadOnlyDictionary<DateOnly, WorkDayWithName> GetWorkFreeDays(this IGlobalAppSettingsSnapshot settings) =>
        settings.GetArray<WorkDayWithName>(WorkFreeDaysKey).ToDictionary(a => a.Date);

    /// <summary>
    /// Two entries with the same date make GetWorkFreeDays throw when it builds its dictionary by
    /// date.
    /// </summary>
    public static void SetWorkFreeDays(this IGlobalAppSettingsUpdater updater, WorkDayWithName[] days) => updater.Update(WorkFreeDaysKey, days);

    /// <summary>
    /// Weekend or work-free days that are worked all the same, by date.
    /// </summary>
    public static IReadOnlyDictionary<DateOnly, WorkDayWithName> GetAdditionalWorkDays(this IGlobalAppSettingsSnapshot settings) =>
        settings.GetArray<WorkDayWithName>(AdditionalWorkDaysKey).ToDictionary(a => a.Date);

    /// <summary>
    /// Two entries with the same date make GetAdditionalWorkDays throw when it builds its
    /// dictionary by date.
    /// </summary>
    public static void SetAdditionalWorkDays(this IGlobalAppSettingsUpdater updater, WorkDayWithName[] days) => updater.Update(AdditionalWorkDaysKey, days);
}
