using System.Drawing;
using System.Globalization;

namespace Oblatix.CyveTor.Shared.Helpers;

/// <summary>
/// Colours as the UI writes them, "#rrggbb", and as they are stored, an ARGB number.
/// </summary>
public static class ColorHelper
{
    public static Color RgbValuesToColor(byte r, byte g, byte b) => Color.FromArgb(r, g, b);

    public static string ToRgbString(Color color) => $"#{color.R:x2}{color.G:x2}{color.B:x2}";

    public static string ToRgbString(this int argb) => ToRgbString(Color.FromArgb(argb));

    /// <summary>
    /// "#rrggbb" or "rrggbb" as an opaque ARGB number.
    /// </summary>
    public static int ToArgb(string color) =>
        unchecked((int)0xff000000 | int.Parse(color.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
}

public static class RandomColorGenerator
{
    /// <summary>
    /// A colour picked by the key, so one key always gets the same colour.
    /// </summary>
    public static int GetRandomColor(string key)
    {
        var hash = key.Aggregate(17, (h, c) => unchecked(h * 31 + c));
        return Color.FromArgb(64 + (hash & 0x7f), 64 + ((hash >> 8) & 0x7f), 64 + ((hash >> 16) & 0x7f)).ToArgb();
    }
}

public static class CaseExtensions
{
    public static string ToCamelCase(this string text) => text.Length == 0 ? text : char.ToLowerInvariant(text[0]) + text[1..];

    public static string ToPascalCase(this string text) => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];
}

public static class ExceptionExtensions
{
    /// <summary>
    /// Whether the exception is the cancellation that the token asked for.
    /// </summary>
    public static bool IsCancelledBy(this Exception exception, CancellationToken cancellationToken) =>
        exception is OperationCanceledException && cancellationToken.IsCancellationRequested;
}
