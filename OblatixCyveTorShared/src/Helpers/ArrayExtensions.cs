namespace Oblatix.CyveTor.Shared.Helpers;

public static class ArrayExtensions
{
    public static bool Any<T>(T[]? items) => items is { Length: > 0 };

    /// <summary>
    /// The numbers from <paramref name="from" /> to <paramref name="to" />, both included.
    /// </summary>
    public static IEnumerable<int> Through(int from, int to) => Enumerable.Range(from, Math.Max(0, to - from + 1));
}
