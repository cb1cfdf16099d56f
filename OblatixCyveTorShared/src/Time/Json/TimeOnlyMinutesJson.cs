using System.Globalization;

namespace Oblatix.CyveTor.Shared.Time.Json;

/// <summary>
/// A time of day as the text "HH:mm".
/// </summary>
public static class TimeOnlyMinutesJson
{
    public static string Serialize(TimeOnlySeconds time) => TimeOnly.FromTimeSpan(time.ToTimeSpan()).ToString("HH:mm", CultureInfo.InvariantCulture);

    public static TimeOnly Deserialize(string time) => TimeOnly.ParseExact(time, "HH:mm", CultureInfo.InvariantCulture);
}
