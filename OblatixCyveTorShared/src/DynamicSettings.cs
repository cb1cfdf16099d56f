using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Oblatix.CyveTor.Shared;

/// <summary>
/// A JSON document addressed by dotted keys: "web.host.portNumber" is the member portNumber of the
/// object host of the object web. Updates return the same instance so calls can be chained.
/// </summary>
public class DynamicSettings
{
    /// <summary>
    /// Web defaults read member names case-insensitively and write them in camelCase. Enums go as
    /// their names. JsonExtensions uses the same options, so text written by one reads back through
    /// the other.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly JsonObject _root;

    public DynamicSettings(string? json = null)
    {
        // Null or whitespace text starts an empty document. Any other text must be a JSON object,
        // since AsObject throws for other nodes.
        _root = string.IsNullOrWhiteSpace(json) ? new JsonObject() : JsonNode.Parse(json)!.AsObject();
    }

    public JsonNode? GetNode(string key)
    {
        JsonNode? node = _root;
        // Each part must name a member of an object. A missing member, a path through a
        // non-object, or a member holding JSON null gives null, so Contains is false for a JSON
        // null.
        foreach (var part in key.Split('.'))
        {
            if (node is not JsonObject obj || !obj.TryGetPropertyValue(part, out node))
            {
                return null;
            }
        }

        return node;
    }

    public bool Contains(string key) => GetNode(key) != null;

    public T? Get<T>(string key)
    {
        var node = GetNode(key);
        if (node == null)
        {
            return default;
        }

        // A number or bool leaf asked for as string comes back as its JSON text: 8080 gives "8080"
        // and true gives "true".
        if (typeof(T) == typeof(string) && node is JsonValue value && !value.TryGetValue<string>(out _))
        {
            return (T)(object)node.ToJsonString();
        }

        return node.Deserialize<T>(JsonOptions);
    }

    public DynamicSettings Update(string key, object? value, AppSettings.UpdateOptions options = AppSettings.UpdateOptions.None)
    {
        var parts = key.Split('.');
        var parent = _root;
        // Every part but the last becomes an object, replacing a non-object already there.
        // Updating "a.b.c" on {"a":1} gives {"a":{"b":{"c":…}}}.
        foreach (var part in parts[..^1])
        {
            if (parent[part] is not JsonObject child)
            {
                parent[part] = child = new JsonObject();
            }

            parent = child;
        }

        var last = parts[^1];
        // Without RemoveIfNull, a null value is stored as JSON null and the member stays.
        if (value == null && options.HasFlag(AppSettings.UpdateOptions.RemoveIfNull))
        {
            parent.Remove(last);
            return this;
        }

        // The caller's node is cloned because a node can have only one parent.
        var node = value is JsonNode given ? given.DeepClone() : JsonSerializer.SerializeToNode(value, JsonOptions);
        // Partial merges only the top-level members of the new object into an existing object;
        // other members stay and nested objects are replaced whole. Otherwise the value replaces
        // the member.
        if (options.HasFlag(AppSettings.UpdateOptions.Partial) && node is JsonObject partial && parent[last] is JsonObject existing)
        {
            // The snapshot allows removal during the loop. Each child is detached from partial
            // before it can be attached to existing.
            foreach (var (name, child) in partial.ToArray())
            {
                partial.Remove(name);
                existing[name] = child;
            }

            return this;
        }

        parent[last] = node;
        return this;
    }

    public DynamicSettings Delete(string key) => Update(key, null, AppSettings.UpdateOptions.RemoveIfNull);

    public string[] GetRootKeys() => _root.Select(x => x.Key).ToArray();

    public string Serialize() => _root.ToJsonString();

    /// <summary>
    /// Every text leaf under its full dotted key.
    /// </summary>
    public IReadOnlyDictionary<string, string> GetTranslationMapper()
    {
        var result = new Dictionary<string, string>();
        Flatten(_root, null, result);
        return result;
    }

    private static void Flatten(JsonNode? node, string? prefix, Dictionary<string, string> result)
    {
        if (node is JsonObject obj)
        {
            foreach (var (name, child) in obj)
            {
                // Keys are joined with dots, so a member name holding a dot cannot be told apart
                // from nesting.
                Flatten(child, prefix == null ? name : prefix + "." + name, result);
            }
        }
        else if (node != null && prefix != null)
        {
            // Text leaves keep their text, and other leaves and arrays give their JSON text. JSON
            // null members and empty objects add no entry.
            result[prefix] = node is JsonValue value && value.TryGetValue<string>(out var text) ? text : node.ToJsonString();
        }
    }
}
