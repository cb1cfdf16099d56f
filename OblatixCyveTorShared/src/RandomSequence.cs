using System.Globalization;

namespace Oblatix.CyveTor.Shared;

/// <summary>
/// A document's concurrency timestamp: a random start, one step per write. The random start keeps
/// a re-created document from repeating a timestamp that a stale reader still holds.
/// </summary>
public record RandomSequence(ulong Value)
{
    public static RandomSequence Create() => new((ulong)Random.Shared.NextInt64());

    public static RandomSequence? Parse(string? text) =>
        string.IsNullOrEmpty(text) ? null : new RandomSequence(ulong.Parse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture));

    public RandomSequence Next() => new(unchecked(Value + 1));

    public string Format() => Value.ToString("x16", CultureInfo.InvariantCulture);
}
