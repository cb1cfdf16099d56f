namespace Oblatix.CyveTor.Shared.Changes.Entities.Schema;

/// <summary>
/// The fields of an entity by name.
/// </summary>
public class EntityValues : Dictionary<string, object?>
{
    /// <summary>
    /// The values that are not null, or null when none is.
    /// </summary>
    public static EntityValues? CreateNonNullValues(params KeyValuePair<string, object?>[] values)
    {
        var result = new EntityValues();
        foreach (var (key, value) in values.Where(v => v.Value != null))
        {
            result[key] = value;
        }

        return result.Count == 0 ? null : result;
    }

    public T? Get<T>(string name) => TryGetValue(name, out var value) && value is T typed ? typed : default;
}
