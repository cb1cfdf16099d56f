namespace Oblatix.CyveTor.Shared.Helpers;

public static class EnumerableExtensions
{
    public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T?> items)
        where T : class
        => items.Where(x => x != null)!;

    /// <summary>
    /// Unwraps the Nullable, so the result holds T rather than T?.
    /// </summary>
    public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T?> items)
        where T : struct
        => items.Where(x => x.HasValue).Select(x => x!.Value);

    /// <summary>
    /// The items in arrays of <paramref name="size" />, the last one shorter.
    /// </summary>
    public static IEnumerable<T[]> Batch<T>(this IEnumerable<T> items, int size) => items.Chunk(size);

    /// <summary>
    /// Each item removes only its first equal element. Items not in the list are ignored.
    /// </summary>
    public static void RemoveRange<T>(this List<T> list, IEnumerable<T> items)
    {
        foreach (var item in items)
        {
            list.Remove(item);
        }
    }

    public static void AddRange<T>(this HashSet<T> set, IEnumerable<T> items) => set.UnionWith(items);
}
