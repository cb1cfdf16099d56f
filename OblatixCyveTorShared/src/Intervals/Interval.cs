namespace Oblatix.CyveTor.Shared.Intervals;

/// <summary>
/// From <see cref="Start" /> to <see cref="End" />; for dates both days are included, for times the end is not.
/// </summary>
public record Interval<T>(T Start, T End);

public static class Interval
{
    public static Interval<T> Create<T>(T start, T end) => new(start, end);

    /// <summary>
    /// The time intervals merged where they overlap or touch, in order of their start.
    /// </summary>
    public static IEnumerable<Interval<DateTime>> JoinIntervals(this IEnumerable<Interval<DateTime>> intervals)
    {
        Interval<DateTime>? current = null;
        foreach (var interval in intervals.OrderBy(i => i.Start))
        {
            if (current != null && interval.Start <= current.End)
            {
                current = current with { End = interval.End > current.End ? interval.End : current.End };
                continue;
            }

            if (current != null)
            {
                yield return current;
            }

            current = interval;
        }

        if (current != null)
        {
            yield return current;
        }
    }

    /// <summary>
    /// The part of the interval inside the bounds, or null when there is none.
    /// </summary>
    public static Interval<DateTime>? Clip(this Interval<DateTime> interval, DateTime from, DateTime to)
    {
        var start = interval.Start > from ? interval.Start : from;
        var end = interval.End < to ? interval.End : to;
        return start < end ? new Interval<DateTime>(start, end) : null;
    }
}
