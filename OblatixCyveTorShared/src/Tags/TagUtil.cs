namespace Oblatix.CyveTor.Shared.Tags;

/// <summary>
/// A tag combination is its single tags joined by ", ", e.g. "Work, ClientA"; tags compare
/// without regard to case.
/// </summary>
public static class TagUtil
{
    public const string Separator = ", ";

    /// <summary>
    /// The combination written the one way: tags trimmed, empty ones and repeats left out.
    /// </summary>
    public static string GetTagCombinationDisplayKeyFromName(string name) => string.Join(Separator, name.GetAllSingleTagsInSingleCasingFromTagCombination());

    /// <summary>
    /// The single tags of a combination, each once, in the casing of its first use.
    /// </summary>
    public static string[] GetAllSingleTagsInSingleCasingFromTagCombination(this string tagCombination) =>
        tagCombination.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
}
