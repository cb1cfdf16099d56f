using System.Text.Json;

namespace Oblatix.CyveTor.Shared;

public static class JsonExtensions
{
    public static string ToJson(this object? value) => JsonSerializer.Serialize(value, DynamicSettings.JsonOptions);

    /// <summary>
    /// Reads json into T with the shared options, so names and enums match what ToJson writes.
    /// </summary>
    public static T? ToJson<T>(this string json) => JsonSerializer.Deserialize<T>(json, DynamicSettings.JsonOptions);
}
