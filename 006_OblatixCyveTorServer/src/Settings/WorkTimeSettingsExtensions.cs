using System.Text.Json;
using System.Text.Json.Serialization;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Settings;

/// <summary>
/// The work times set for some users instead of the general ones. Only the members the user service
/// reads are typed; the others are kept as they are stored.
/// </summary>
public record CustomWorkTime(CustomWorkTimePrincipals Principals)
{
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Rest { get; init; }
}

public record CustomWorkTimePrincipals(int[] Users)
{
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Rest { get; init; }
}

public static class WorkTimeSettingsExtensions
{
    private const string CustomWorkTimeKey = "workTime.customWorkTime";

    public static List<CustomWorkTime> GetWorkTimeCustomWorkTime(this IGlobalAppSettingsSnapshot settings) =>
        settings.GetArray<CustomWorkTime>(CustomWorkTimeKey).ToList();

    public static void SetWorkTimeCustomWorkTime(this IGlobalAppSettingsUpdater updater, List<CustomWorkTime> customWorkTimes) =>
        updater.Update(CustomWorkTimeKey, customWorkTimes);
}
