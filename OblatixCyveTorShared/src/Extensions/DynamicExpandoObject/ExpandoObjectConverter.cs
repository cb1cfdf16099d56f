using System.Dynamic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Oblatix.CyveTor.Shared.Extensions.DynamicExpandoObject;

/// <summary>
/// Reads a JSON object into an <see cref="ExpandoObject" />, so a dynamic member can be read and set
/// by name; numbers, strings and booleans become their values, nested objects and arrays likewise.
/// </summary>
public class ExpandoObjectConverter : JsonConverter<object>
{
    public override object? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        ToValue(JsonElement.ParseValue(ref reader));

    public override void Write(Utf8JsonWriter writer, object value, JsonSerializerOptions options) =>
        JsonSerializer.Serialize(writer, value, value.GetType(), options);

    private static object? ToValue(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Object => element.EnumerateObject().Aggregate(new ExpandoObject() as IDictionary<string, object?>, (o, p) =>
        {
            o[p.Name] = ToValue(p.Value);
            return o;
        }),
        JsonValueKind.Array => element.EnumerateArray().Select(ToValue).ToArray(),
        JsonValueKind.String => element.GetString(),
        JsonValueKind.Number => element.TryGetInt64(out var number) ? number : element.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null,
    };
}
