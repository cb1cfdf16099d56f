namespace Oblatix.CyveTor.Shared.Time;

public enum TimeSpanFormat
{
    /// <summary>8:05</summary>
    HoursMinutes,

    /// <summary>8:05:30</summary>
    HoursMinutesSeconds,

    /// <summary>8.09</summary>
    Decimal,
}

/// <param name="HoursSymbol">Written after a decimal value when <paramref name="ShowHoursSymbol" /> is set.</param>
/// <param name="ShowSeconds">Whether <see cref="TimeSpanFormat.HoursMinutesSeconds" /> shows its seconds.</param>
public record FormatTimeSpanOptions(
    string DecimalSeparator,
    TimeSpanFormat Format,
    string? HoursSymbol = null,
    bool AddPlusSymbol = false,
    bool AsAbsoluteValue = false,
    bool ShowSeconds = true,
    bool ShowHoursSymbol = false);

public static class TimeSpanFormattingExtensions
{
    public static string ToTimeSpanString(this TimeSpanSeconds value, FormatTimeSpanOptions options)
    {
        var seconds = Math.Abs(value.TotalSeconds);
        // AsAbsoluteValue drops the sign entirely. Zero never gets a sign, and a plus appears only
        // with AddPlusSymbol.
        var sign = options.AsAbsoluteValue ? "" : value.TotalSeconds < 0 ? "-" : options.AddPlusSymbol && value.TotalSeconds > 0 ? "+" : "";
        // Math.Abs throws OverflowException for long.MinValue. Hours are not wrapped at 24, so
        // 93,900 seconds give 26:05. Decimal rounds to two places, so 29,130 seconds give 8.09. A
        // null HoursSymbol appends nothing.
        var text = options.Format switch
        {
            TimeSpanFormat.Decimal => (seconds / 3600d).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture).Replace(".", options.DecimalSeparator) +
                (options.ShowHoursSymbol ? options.HoursSymbol : ""),
            TimeSpanFormat.HoursMinutesSeconds when options.ShowSeconds => $"{seconds / 3600}:{seconds / 60 % 60:00}:{seconds % 60:00}",
            _ => $"{seconds / 3600}:{seconds / 60 % 60:00}",
        };
        return sign + text;
    }
}
