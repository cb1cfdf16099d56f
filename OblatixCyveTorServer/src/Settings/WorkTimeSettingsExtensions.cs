using System.Text.Json;
using System.Text.Json.Serialization;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Settings;

/// <summary>
/// The work times set for some users instead of the general ones: <see cref="OwnerId" /> is the user
/// they apply to. Members not typed here are kept as they are stored.
/// </summary>
public record CustomWorkTime(CustomWorkTimePrincipals Principals)
{
    public int OwnerId { get; init; }

    public WorkTimeExpectedWorkHours? ExpectedWorkHours { get; init; }

    public CustomRequiredPresence? RequiredPresence { get; init; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Rest { get; init; }
}

public record CustomWorkTimePrincipals(int[] Users)
{
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Rest { get; init; }
}

/// <summary>
/// When people must be at work; a start later or an end earlier is a late arrival or an early leave.
/// </summary>
public record WorkTimeRequiredPresence(bool Enabled, TimeSpan StartTimeOfDay, TimeSpan EndTimeOfDay);

public record CustomRequiredPresence(bool Enabled, TimeSpan? StartTimeOfDay, TimeSpan? EndTimeOfDay);

public record WorkTimeExpectedWorkHours(bool Enabled, double? Hours);

public static class WorkTimeSettingsExtensions
{
    private const string CustomWorkTimeKey = "workTime.customWorkTime";
    private const string CanUpdateCustomWorkTimeKey = "workTime.customWorkTimeEnabled";
    private const string RequiredPresenceKey = "workTime.requiredPresence";
    private const string ExpectedWorkHoursKey = "workTime.expectedWorkHours";

    public static List<CustomWorkTime> GetWorkTimeCustomWorkTime(this IGlobalAppSettingsSnapshot settings) =>
        settings.GetArray<CustomWorkTime>(CustomWorkTimeKey).ToList();

    public static void SetWorkTimeCustomWorkTime(this IGlobalAppSettingsUpdater updater, List<CustomWorkTime> customWorkTimes) =>
        updater.Update(CustomWorkTimeKey, customWorkTimes);

    /// <summary>
    /// Whether the per-user work times apply; unless switched off they do.
    /// </summary>
    public static bool CanUpdateWorkTimeCustomWorkTime(this IGlobalAppSettingsSnapshot settings) => settings.Get<bool?>(CanUpdateCustomWorkTimeKey) ?? true;

    /// <summary>
    /// Off, 9:00 to 17:00, unless set.
    /// </summary>
    public static WorkTimeRequiredPresence GetWorkTimeRequiredPresence(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<WorkTimeRequiredPresence>(RequiredPresenceKey) ?? new WorkTimeRequiredPresence(false, TimeSpan.FromHours(9), TimeSpan.FromHours(17));

    public static void SetWorkTimeRequiredPresence(this IGlobalAppSettingsUpdater updater, WorkTimeRequiredPresence requiredPresence) =>
        updater.Update(RequiredPresenceKey, requiredPresence);

    /// <summary>
    /// Off, 8 hours, unless set.
    /// </summary>
    public static WorkTimeExpectedWorkHours GetWorkTimeExpectedWorkHours(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<WorkTimeExpectedWorkHours>(ExpectedWorkHoursKey) ?? new WorkTimeExpectedWorkHours(false, 8);

    public static void SetWorkTimeExpectedWorkHours(this IGlobalAppSettingsUpdater updater, WorkTimeExpectedWorkHours expectedWorkHours) =>
        updater.Update(ExpectedWorkHoursKey, expectedWorkHours);

    public static int ExpectedWorkHoursToSeconds(this double? hours) => (int)Math.Round((hours ?? 0) * 3600);

    /// <summary>
    /// A start time as seconds from the midnight that starts its shifted day: with a shift of 4 hours, 02:00 gives 93600.
    /// </summary>
    public static int StartTimeSpanToSecondsWithDayStartShift(this TimeSpan timeOfDay, DayStartShift dayStartShift) =>
        (int)TimeShiftHelper.AsShiftedStartTime(timeOfDay, dayStartShift).TotalSeconds;

    public static int StartTimeSpanToSecondsWithDayStartShift(this TimeSpanSeconds timeOfDay, DayStartShift dayStartShift) =>
        ((TimeSpan)timeOfDay).StartTimeSpanToSecondsWithDayStartShift(dayStartShift);

    /// <summary>
    /// As <see cref="StartTimeSpanToSecondsWithDayStartShift(TimeSpan, DayStartShift)" />, but an end at the shift hour
    /// (midnight without a shift) is the end of the day.
    /// </summary>
    public static int EndTimeSpanToSecondsWithDayStartShift(this TimeSpan timeOfDay, DayStartShift dayStartShift) =>
        (int)TimeShiftHelper.AsShiftedEndTime(timeOfDay, dayStartShift).TotalSeconds;

    public static int EndTimeSpanToSecondsWithDayStartShift(this TimeSpanSeconds timeOfDay, DayStartShift dayStartShift) =>
        ((TimeSpan)timeOfDay).EndTimeSpanToSecondsWithDayStartShift(dayStartShift);
}
