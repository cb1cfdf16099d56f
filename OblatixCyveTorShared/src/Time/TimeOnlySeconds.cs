using System.Text.Json;
using System.Text.Json.Serialization;

namespace Oblatix.CyveTor.Shared.Time;

/// <summary>
/// A clock time of a day in whole seconds since midnight; 86400 is the midnight that ends the day.
/// JSON keeps it as the number of seconds.
/// </summary>
[JsonConverter(typeof(TimeOnlySecondsJsonConverter))]
public readonly record struct TimeOnlySeconds(int Seconds) : IComparable<TimeOnlySeconds>
{
    public static TimeOnlySeconds FromDateTime(DateTime time) => new((int)time.TimeOfDay.TotalSeconds);

    public TimeSpanSeconds ToTimeSpanSeconds() => new(Seconds);

    public TimeSpan ToTimeSpan() => TimeSpan.FromSeconds(Seconds);

    public int CompareTo(TimeOnlySeconds other) => Seconds.CompareTo(other.Seconds);

    public static explicit operator TimeOnlySeconds(TimeSpan value) => new((int)value.TotalSeconds);

    public static explicit operator TimeOnlySeconds(TimeOnly value) => new((int)value.ToTimeSpan().TotalSeconds);

    public static explicit operator TimeOnlySeconds(TimeSpanSeconds value) => new((int)value.TotalSeconds);
}

/// <summary>
/// An hour of the day, 0 to 23.
/// </summary>
public readonly record struct TimeOnlyHours(int Hour);

/// <summary>
/// The hours from <see cref="Start" /> up to, not including, <see cref="End" /> (24 at most).
/// </summary>
public record TimeOnlyHoursInterval(TimeOnlyHours Start, TimeOnlyHours End)
{
    public bool ContainsStartHour(TimeOnlyHours hour) => Start.Hour <= hour.Hour && hour.Hour < End.Hour;
}

public static class TimeOnlySecondsExtensions
{
    /// <summary>
    /// The average of start times, where a time before the day start shift belongs to the night
    /// after the day (01:00 with a shift of 4 hours counts as 25:00).
    /// </summary>
    public static TimeOnlySeconds AverageStartTime<T>(this IEnumerable<T> items, Func<T, TimeOnlySeconds> selector, DayStartShift dayStartShift) =>
        AverageStartTime(items, a => (TimeOnlySeconds?)selector(a), dayStartShift)!.Value;

    public static TimeOnlySeconds? AverageStartTime<T>(this IEnumerable<T> items, Func<T, TimeOnlySeconds?> selector, DayStartShift dayStartShift) =>
        Average(items.Select(selector), t => t.Seconds < dayStartShift.Hours * 3600);

    /// <summary>
    /// As <see cref="AverageStartTime{T}(IEnumerable{T}, Func{T, TimeOnlySeconds}, DayStartShift)" />, but an end
    /// at the shift hour itself ends the day.
    /// </summary>
    public static TimeOnlySeconds AverageEndTime<T>(this IEnumerable<T> items, Func<T, TimeOnlySeconds> selector, DayStartShift dayStartShift) =>
        AverageEndTime(items, a => (TimeOnlySeconds?)selector(a), dayStartShift)!.Value;

    public static TimeOnlySeconds? AverageEndTime<T>(this IEnumerable<T> items, Func<T, TimeOnlySeconds?> selector, DayStartShift dayStartShift) =>
        Average(items.Select(selector), t => t.Seconds <= dayStartShift.Hours * 3600 && dayStartShift.Hours > 0);

    private static TimeOnlySeconds? Average(IEnumerable<TimeOnlySeconds?> times, Func<TimeOnlySeconds, bool> isNextDay)
    {
        var seconds = times.Where(t => t.HasValue).Select(t => t!.Value.Seconds + (isNextDay(t.Value) ? 86400 : 0)).ToArray();
        return seconds.Length == 0 ? null : new TimeOnlySeconds((int)(seconds.Average() % 86400));
    }
}

public class TimeOnlySecondsJsonConverter : JsonConverter<TimeOnlySeconds>
{
    public override TimeOnlySeconds Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => new(reader.GetInt32());

    public override void Write(Utf8JsonWriter writer, TimeOnlySeconds value, JsonSerializerOptions options) => writer.WriteNumberValue(value.Seconds);
}
