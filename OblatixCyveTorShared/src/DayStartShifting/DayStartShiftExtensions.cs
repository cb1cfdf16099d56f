using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Shared.DayStartShifting;

public static class DayStartShiftExtensions
{
    private const string Key = "general.dayStartShift";

    public static DayStartShift GetDayStartShift(this IGlobalAppSettingsSnapshot snapshot) => new(snapshot.Get<int>(Key));

    public static void SetDayStartShift(this IGlobalAppSettingsUpdater updater, DayStartShift dayStartShift) => updater.Update(Key, dayStartShift.Hours);

    /// <summary>
    /// With a shift of 6 hours, a date's day runs from 06:00 on that date to 06:00 on the next.
    /// </summary>
    public static DateTime RealDayStartTime(this DateOnly date, DayStartShift shift) => date.ToDateTime(TimeOnly.MinValue).AddHours(shift.Hours);

    public static DateTime RealDayEndTime(this DateOnly date, DayStartShift shift) => date.RealDayStartTime(shift).AddDays(1);
}
