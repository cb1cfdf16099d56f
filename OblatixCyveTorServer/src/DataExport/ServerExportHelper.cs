using System.Globalization;
using Oblatix.CyveTor.Shared.Display;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.DataExport;

/// <summary>
/// Export cells as text in the display settings; a missing value is an empty cell.
/// </summary>
public static class ServerExportHelper
{
    /// <param name="exportFormat">The export date format; null falls back to the display format.</param>
    public static string GetDateString(DateOnly date, string? exportFormat, string displayFormat) =>
        date.ToString(exportFormat ?? displayFormat, CultureInfo.InvariantCulture);

    public static string GetDateString(DateTime date, string? exportFormat, string displayFormat) => GetDateString(DateOnly.FromDateTime(date), exportFormat, displayFormat);

    public static string GetTimeOfDayString(int? secondsOfDay, DisplayHourFormat hourFormat) =>
        secondsOfDay is null ? "" : DateTime.Today.AddSeconds(secondsOfDay.Value)
            .ToString(hourFormat == DisplayHourFormat.Hour12 ? "h:mm tt" : "HH:mm", CultureInfo.InvariantCulture);

    public static string GetTimespanString(int? seconds, TimeSpanFormat format, string decimalSeparator) =>
        seconds is null ? "" : TimeSpanSeconds.FromSeconds(seconds.Value).ToTimeSpanString(new FormatTimeSpanOptions(decimalSeparator, format));
}
