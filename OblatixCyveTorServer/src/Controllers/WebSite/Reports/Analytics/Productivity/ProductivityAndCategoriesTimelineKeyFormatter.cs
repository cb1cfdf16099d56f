/*
 * Turns a productivity-and-categories timeline type and its referenced timeline keys into one
 * string key, and parses that string back.
 */
using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Productivity;

public static class ProductivityAndCategoriesTimelineKeyFormatter
{
    /// <summary>
    /// The type name is lowercased and the keys are comma-joined after a semicolon, so keys "a" and
    /// "b" give "&lt;type&gt;;a,b".
    /// </summary>
    public static string Format(ProductivityAndCategoriesType timelineType, IEnumerable<string> referencedTimelineKeys)
    {
        return $"{timelineType.ToString().ToLowerInvariant()};{string.Join(",", referencedTimelineKeys)}";
    }

    public static (ProductivityAndCategoriesType TimelineType, IReadOnlyList<string> ReferencedTimelineKeys) Parse(string timelineKey)
    {
        var (timelineTypeStr, referencedTimelineKeyStr) = timelineKey.SplitFirst(";");

        // Case is ignored so that Format's lowercased names parse back, and an unknown type name
        // throws ArgumentException.
        if (!Enum.TryParse<ProductivityAndCategoriesType>(timelineTypeStr, true, out var timelineType))
        {
            throw new ArgumentException("Invalid timeline type: " + timelineTypeStr);
        }

        var referencedTimelineKeys = referencedTimelineKeyStr.Split(",");
        return (timelineType, referencedTimelineKeys);
    }
}
