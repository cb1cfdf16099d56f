namespace Oblatix.CyveTor.Shared.Helpers;

public static class ArrayExtensions
{
    public static bool Any<T>(T[]? items) => items is { Length: > 0 };
}
