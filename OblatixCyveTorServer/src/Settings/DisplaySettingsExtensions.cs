using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Display;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Settings;

/// <summary>
/// How numbers, times and dates are shown and exported.
/// </summary>
public static class DisplaySettingsExtensions
{
    public static string GetDisplayDecimalSeparator(this IGlobalAppSettingsSnapshot settings) => settings.Get<string>("display.decimalSeparator") ?? ".";

    public static TimeSpanFormat GetDisplayStatisticsTimeSpanFormat(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<TimeSpanFormat?>("display.statisticsTimeSpanFormat") ?? TimeSpanFormat.HoursMinutes;

    public static DisplayHourFormat GetDisplayHourFormat(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<DisplayHourFormat?>("display.hourFormat") ?? DisplayHourFormat.Hour24;

    public static string GetDisplayDateFormat(this IGlobalAppSettingsSnapshot settings) => settings.Get<string>("display.dateFormat") ?? "yyyy-MM-dd";

    /// <summary>
    /// The date format of exports; null means the display date format.
    /// </summary>
    public static string? GetExportDateTimeFormat(this IGlobalAppSettingsSnapshot settings) => settings.Get<string>("export.dateTimeFormat");
}
