namespace Oblatix.CyveTor.Shared.Time;

/// <summary>
/// The hour at which a working day starts, so that work past midnight counts to the day before.
/// </summary>
public readonly record struct DayStartShift(int Hours)
{
    public static readonly DayStartShift Zero = new(0);

    /// <summary>
    /// The 24 hours of a shifted day in their order, the shift hour first.
    /// </summary>
    public IEnumerable<TimeOnlyHours> GetHours()
    {
        var shift = Hours;
        return Enumerable.Range(0, 24).Select(h => new TimeOnlyHours((h + shift) % 24));
    }
}

public static class TimeShiftHelper
{
    /// <summary>
    /// A clock time as the time since the start of its shifted day's date: with a shift of 4 hours,
    /// 02:00 is 26:00.
    /// </summary>
    public static TimeSpan AsShiftedStartTime(TimeSpan timeOfDay, DayStartShift dayStartShift) =>
        timeOfDay < TimeSpan.FromHours(dayStartShift.Hours) ? timeOfDay + TimeSpan.FromDays(1) : timeOfDay;

    /// <summary>
    /// As <see cref="AsShiftedStartTime" />, but an end at the shift hour (or midnight without a shift) ends the day.
    /// </summary>
    public static TimeSpan AsShiftedEndTime(TimeSpan timeOfDay, DayStartShift dayStartShift) =>
        timeOfDay <= TimeSpan.FromHours(dayStartShift.Hours) ? timeOfDay + TimeSpan.FromDays(1) : timeOfDay;
}
