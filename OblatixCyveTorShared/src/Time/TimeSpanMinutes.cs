namespace Oblatix.CyveTor.Shared.Time;

/// <summary>
/// A duration in whole minutes, shown as the number of minutes.
/// </summary>
public readonly record struct TimeSpanMinutes(long TotalMinutes)
{
    public static TimeSpanMinutes FromTimeSpan(TimeSpan value) => new((long)value.TotalMinutes);

    public override string ToString() => TotalMinutes.ToString();
}
