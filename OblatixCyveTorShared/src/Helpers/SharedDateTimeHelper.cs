namespace Oblatix.CyveTor.Shared.Helpers;

public static class SharedDateTimeHelper
{
    /// <summary>
    /// The midnight that starts the date.
    /// </summary>
    public static DateTime ToDate(this DateOnly date) => date.ToDateTime(TimeOnly.MinValue);

    /// <summary>
    /// Keeps the Kind and drops the time of day.
    /// </summary>
    public static DateTime ToDate(this DateTime time) => time.Date;

    public static DateTime ToDateTime(this DateOnly date) => date.ToDateTime(TimeOnly.MinValue);

    /// <summary>
    /// The Kind is ignored, so a UTC time gives its UTC date.
    /// </summary>
    public static DateOnly ToDateOnly(this DateTime time) => DateOnly.FromDateTime(time);
}

public static class EachExtensions
{
    public static void Each<T>(this IEnumerable<T> items, Action<T> action)
    {
        foreach (var item in items)
        {
            action(item);
        }
    }

    public static void Each<T>(this IEnumerable<T> items, Action<T, int> action)
    {
        var index = 0;
        foreach (var item in items)
        {
            // The index counts from 0 in the order of enumeration.
            action(item, index++);
        }
    }
}
