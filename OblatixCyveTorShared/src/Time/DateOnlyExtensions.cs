namespace Oblatix.CyveTor.Shared.Time;

public static class DateOnlyExtensions
{
    /// <summary>
    /// The days from the date to the last one, both included.
    /// </summary>
    public static IEnumerable<DateOnly> Through(this DateOnly from, DateOnly to)
    {
        for (var date = from; date <= to; date = date.AddDays(1))
        {
            yield return date;
        }
    }
}
