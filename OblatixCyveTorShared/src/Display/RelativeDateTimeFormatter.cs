namespace Oblatix.CyveTor.Shared.Display;

/// <summary>
/// How long ago a time was, in the words of the translation ("relativeTime.*" keys).
/// </summary>
public static class RelativeDateTimeFormatter
{
    public static string ToRelativeFormat(this DateTime? time, DateTime now, Func<string, string> translate)
    {
        if (time == null)
        {
            return translate("relativeTime.never");
        }

        var elapsed = now - time.Value;
        return elapsed.TotalMinutes < 1 ? translate("relativeTime.justNow")
            : elapsed.TotalHours < 1 ? string.Format(translate("relativeTime.minutesAgo"), (int)elapsed.TotalMinutes)
            : elapsed.TotalDays < 1 ? string.Format(translate("relativeTime.hoursAgo"), (int)elapsed.TotalHours)
            : string.Format(translate("relativeTime.daysAgo"), (int)elapsed.TotalDays);
    }
}
