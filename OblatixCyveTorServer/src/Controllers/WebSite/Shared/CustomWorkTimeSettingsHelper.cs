using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared;

/// <summary>
/// Per-user lookups over dictionaries built from the settings snapshot; all times and durations are
/// in seconds.
/// </summary>
public static class CustomWorkTimeSettingsHelper
{
    /// <summary>
    /// Null means the user has no custom work time entry, or the feature is disabled, since the
    /// dictionary is then empty.
    /// </summary>
    public static int? GetExpectedDurationForUser(int userId, Dictionary<int, int> expectedUserWorkHoursInSecondsByUser)
    {
        if (expectedUserWorkHoursInSecondsByUser.TryGetValue(userId, out var value))
        {
            return value;
        }

        return null;
    }

    /// <summary>
    /// Gets required presence values for a specific user from the settings, if available. Otherwise returns the provided default values.
    /// </summary>
    /// <param name="requiredPresenceFrom">Default value of required presence start in seconds. (Will be overridden if defined in user's settings.)</param>
    /// <param name="requiredPresenceTo">Default value of required presence end in seconds. (Will be overridden if defined in user's settings.)</param>
    public static Tuple<int?, int?> GetRequiredPresenceForUser(int userId, int? requiredPresenceFrom,
        int? requiredPresenceTo, Dictionary<int, Tuple<int, int>> expectedPresenceByUser)
    {
        if (!expectedPresenceByUser.TryGetValue(userId, out var value))
        {
            return new Tuple<int?, int?>(requiredPresenceFrom, requiredPresenceTo);
        }

        // A user entry replaces both defaults together; there is no mixing of a custom start with
        // a default end.
        return new Tuple<int?, int?>(value.Item1, value.Item2);
    }

    /// <summary>
    /// Gets required presence start for a specific user from the settings, if available. Otherwise returns null.
    /// </summary>
    public static int? GetRequiredPresenceFromForUser(int userId,
        Dictionary<int, Tuple<int, int>> expectedPresenceByUser)
    {
        if (expectedPresenceByUser.TryGetValue(userId, out var value))
        {
            return value.Item1;
        }

        return null;
    }

    /// <summary>
    /// Gets required presence end for a specific user from the settings, if available. Otherwise returns null.
    /// </summary>
    public static int? GetRequiredPresenceToForUser(int userId,
        Dictionary<int, Tuple<int, int>> expectedPresenceByUser)
    {
        if (expectedPresenceByUser.TryGetValue(userId, out var value))
        {
            return value.Item2;
        }

        return null;
    }

    public static Dictionary<int, int> GetExpectedWorkHoursByUser(this IGlobalAppSettingsSnapshot settingsSnapshot)
    {
        var workTimeExpectedWorkHours = settingsSnapshot.GetWorkTimeExpectedWorkHours();
        // An empty map when the feature is off or custom work time cannot be updated, so every
        // user falls back to callers' defaults.
        if (!workTimeExpectedWorkHours.Enabled || !settingsSnapshot.CanUpdateWorkTimeCustomWorkTime())
        {
            return new Dictionary<int, int>();
        }

        // Map user ID to expected duration in seconds.
        return settingsSnapshot
            .GetWorkTimeCustomWorkTime()
            .ToDictionary(a => a.OwnerId, a =>
                a.ExpectedWorkHours?.Enabled ?? false
                    ? Convert.ToInt32(TimeSpan.FromHours(a.ExpectedWorkHours.Hours!.Value).TotalSeconds)
                    : workTimeExpectedWorkHours.Hours.ExpectedWorkHoursToSeconds());
    }

    public static Dictionary<int, Tuple<int, int>> GetExpectedPresenceByUser(this IGlobalAppSettingsSnapshot settingsSnapshot)
    {
        var workTimeRequiredPresence = settingsSnapshot.GetWorkTimeRequiredPresence();
        var dayStartShift = settingsSnapshot.GetDayStartShift();
        // Same gating as expected work hours, but keyed on the required presence setting being
        // enabled.
        if (!workTimeRequiredPresence.Enabled || !settingsSnapshot.CanUpdateWorkTimeCustomWorkTime())
        {
            return new Dictionary<int, Tuple<int, int>>();
        }

        // Map user ID to presence start and end (first tuple value is start, second is end) in seconds.
        return settingsSnapshot
            .GetWorkTimeCustomWorkTime()
            .ToDictionary(a => a.OwnerId, a =>
                a.RequiredPresence?.Enabled ?? false
                    ? new Tuple<int, int>(
                        a.RequiredPresence.StartTimeOfDay!.Value.StartTimeSpanToSecondsWithDayStartShift(dayStartShift),
                        a.RequiredPresence.EndTimeOfDay!.Value.EndTimeSpanToSecondsWithDayStartShift(dayStartShift))
                    : new Tuple<int, int>(
                        workTimeRequiredPresence.StartTimeOfDay.StartTimeSpanToSecondsWithDayStartShift(dayStartShift),
                        workTimeRequiredPresence.EndTimeOfDay.EndTimeSpanToSecondsWithDayStartShift(dayStartShift)));
    }
}
