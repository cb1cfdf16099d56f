using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.TimeZone;

public static class TimeZoneSettingsExtensions
{
    private const string Key = "general.timeZone";

    /// <summary>
    /// The time zone set for the server's reports, or the machine's when none or an unknown one is set.
    /// </summary>
    public static TimeZoneInfo GetTimeZoneInfoOrLocal(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<string>(Key) is { } id && TimeZoneInfo.TryFindSystemTimeZoneById(id, out var timeZone) ? timeZone : TimeZoneInfo.Local;

    public static void SetTimeZone(this IGlobalAppSettingsUpdater updater, string timeZoneId) => updater.Update(Key, timeZoneId);

    public static DateTime Now(this TimeZoneInfo timeZone) => TimeZoneInfo.ConvertTime(DateTime.Now, timeZone);

    public static DateOnly Today(this TimeZoneInfo timeZone) => DateOnly.FromDateTime(timeZone.Now());
}
