using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Shared.DayStartShifting;

/// <summary>
/// The hour at which a working day starts, so that work past midnight counts to the day before.
/// </summary>
public readonly record struct DayStartShift(int Hours)
{
    public static readonly DayStartShift Zero = new(0);
}

public static class DayStartShiftExtensions
{
    private const string Key = "general.dayStartShift";

    public static DayStartShift GetDayStartShift(this IGlobalAppSettingsSnapshot snapshot) => new(snapshot.Get<int>(Key));

    public static DateTime RealDayStartTime(this DateOnly date, DayStartShift shift) => date.ToDateTime(TimeOnly.MinValue).AddHours(shift.Hours);

    public static DateTime RealDayEndTime(this DateOnly date, DayStartShift shift) => date.RealDayStartTime(shift).AddDays(1);
}
