using System.Text.Json;
using System.Text.Json.Serialization;

namespace Oblatix.CyveTor.Shared.Time;

/// <summary>
/// A duration in whole seconds; JSON keeps it as the number of seconds.
/// </summary>
[JsonConverter(typeof(TimeSpanSecondsJsonConverter))]
public readonly record struct TimeSpanSeconds(long TotalSeconds) : IComparable<TimeSpanSeconds>
{
    public static readonly TimeSpanSeconds Zero = new(0);

    public double TotalHours => TotalSeconds / 3600d;

    public static TimeSpanSeconds FromSeconds(long seconds) => new(seconds);

    public int CompareTo(TimeSpanSeconds other) => TotalSeconds.CompareTo(other.TotalSeconds);

    public static TimeSpanSeconds operator +(TimeSpanSeconds a, TimeSpanSeconds b) => new(a.TotalSeconds + b.TotalSeconds);

    public static TimeSpanSeconds operator -(TimeSpanSeconds a, TimeSpanSeconds b) => new(a.TotalSeconds - b.TotalSeconds);

    public static bool operator <(TimeSpanSeconds a, TimeSpanSeconds b) => a.TotalSeconds < b.TotalSeconds;

    public static bool operator >(TimeSpanSeconds a, TimeSpanSeconds b) => a.TotalSeconds > b.TotalSeconds;

    public static bool operator <=(TimeSpanSeconds a, TimeSpanSeconds b) => a.TotalSeconds <= b.TotalSeconds;

    public static bool operator >=(TimeSpanSeconds a, TimeSpanSeconds b) => a.TotalSeconds >= b.TotalSeconds;

    public static explicit operator long(TimeSpanSeconds value) => value.TotalSeconds;

    /// <summary>
    /// The long is cast to int without a check. In an unchecked context, values past int.MaxValue
    /// seconds (about 68 years) wrap.
    /// </summary>
    public static explicit operator int(TimeSpanSeconds value) => (int)value.TotalSeconds;

    public static explicit operator TimeSpan(TimeSpanSeconds value) => TimeSpan.FromSeconds(value.TotalSeconds);

    /// <summary>
    /// The cast truncates toward zero: 1.9 seconds becomes 1, and -1.9 becomes -1.
    /// </summary>
    public static explicit operator TimeSpanSeconds(TimeSpan value) => new((long)value.TotalSeconds);

    /// <summary>
    /// Truncates like the TimeSpan cast, so any fraction of a second is lost.
    /// </summary>
    public static explicit operator TimeSpanSeconds(double seconds) => new((long)seconds);

    /// <summary>
    /// Uses TimeSpan's text form, so 93,900 seconds read as 1.02:05:00.
    /// </summary>
    public override string ToString() => ((TimeSpan)this).ToString();
}

public static class TimeSpanSecondsExtensions
{
    /// <summary>
    /// Enumerable.Sum over long is checked and throws OverflowException rather than wrapping. An
    /// empty sequence gives zero.
    /// </summary>
    public static TimeSpanSeconds Sum<T>(this IEnumerable<T> items, Func<T, TimeSpanSeconds> selector) =>
        new(items.Sum(a => selector(a).TotalSeconds));

    /// <summary>
    /// Never returns null despite the nullable type. Null selector results count as zero seconds.
    /// </summary>
    public static TimeSpanSeconds? Sum<T>(this IEnumerable<T> items, Func<T, TimeSpanSeconds?> selector) =>
        new(items.Sum(a => selector(a)?.TotalSeconds ?? 0));

    /// <summary>
    /// The result is in seconds, not a TimeSpanSeconds. An empty sequence throws
    /// InvalidOperationException.
    /// </summary>
    public static double Average<T>(this IEnumerable<T> items, Func<T, TimeSpanSeconds> selector) => items.Average(a => selector(a).TotalSeconds);
}

public class TimeSpanSecondsJsonConverter : JsonConverter<TimeSpanSeconds>
{
    /// <summary>
    /// GetInt64 fails on a fraction, a string or a number outside long, so JSON must hold whole
    /// seconds.
    /// </summary>
    public override TimeSpanSeconds Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => new(reader.GetInt64());

    public override void Write(Utf8JsonWriter writer, TimeSpanSeconds value, JsonSerializerOptions options) => writer.WriteNumberValue(value.TotalSeconds);
}
