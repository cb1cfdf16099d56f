namespace Oblatix.CyveTor.Shared.Time;

/// <summary>
/// A duration in whole minutes, shown as hours and minutes.
/// </summary>
public readonly record struct TimeSpanMinutes(long TotalMinutes)
{
    public static TimeSpanMinutes FromTimeSpan(TimeSpan value) => new((long)value.TotalMinutes);

    public override string ToString() => $"{(TotalMinutes < 0 ? "-" : "")}{Math.Abs(TotalMinutes) / 60}:{Math.Abs(TotalMinutes) % 60:00}";
}
