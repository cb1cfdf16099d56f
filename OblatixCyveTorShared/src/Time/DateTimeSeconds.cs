namespace Oblatix.CyveTor.Shared.Time;

/// <summary>
/// A point in time to the whole second.
/// </summary>
public readonly record struct DateTimeSeconds
{
    public DateTimeSeconds(DateTime value)
    {
        Value = new DateTime(value.Ticks - value.Ticks % TimeSpan.TicksPerSecond, value.Kind);
    }

    public DateTime Value { get; init; }

    public static explicit operator DateTimeSeconds(DateTime value) => new(value);

    public static implicit operator DateTime(DateTimeSeconds value) => value.Value;

    /// <summary>
    /// The date of the shifted day the time falls in: with a shift of 4 hours, 03:00 belongs to the day before.
    /// </summary>
    public DateOnly ShiftedStartDate(DayStartShift dayStartShift) => DateOnly.FromDateTime(Value.AddHours(-dayStartShift.Hours));

    public override string ToString() => Value.ToString("O");
}
