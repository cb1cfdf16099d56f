namespace Oblatix.CyveTor.Shared.Helpers;

public static class StringExtensions
{
    /// <summary>
    /// The text before the first separator and the rest after it; the rest is null when there is no separator.
    /// </summary>
    public static (string, string?) SplitFirst(this string text, string separator)
    {
        var index = text.IndexOf(separator, StringComparison.Ordinal);
        return index < 0 ? (text, null) : (text[..index], text[(index + separator.Length)..]);
    }

    public static bool EqualsIgnoringCase(this string? text, string? other) => string.Equals(text, other, StringComparison.OrdinalIgnoreCase);

    public static string[] SplitIntoLines(this string text, StringSplitOptions options = StringSplitOptions.None) =>
        text.Split(["\r\n", "\r", "\n"], options);

    public static bool IsNullOrEmpty(this string? text) => string.IsNullOrEmpty(text);
}
