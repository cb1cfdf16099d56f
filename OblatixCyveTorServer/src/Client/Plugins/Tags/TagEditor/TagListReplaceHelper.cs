using System.Text.RegularExpressions;
using Oblatix.CyveTor.Shared.Tags;

namespace Oblatix.CyveTor.Client.Plugins.Tags.TagEditor;

public static class TagListReplaceHelper
{
    /// <summary>
    /// Each name with every occurrence of find (in any casing) replaced, written as a tag combination
    /// again; one name out per name in, in order. An empty find changes nothing.
    /// </summary>
    public static IEnumerable<string> FindAndReplace(IEnumerable<string> names, string find, string replace) =>
        names.Select(name => find == ""
            ? name
            : TagUtil.GetTagCombinationDisplayKeyFromName(Regex.Replace(name, Regex.Escape(find), replace.Replace("$", "$$"), RegexOptions.IgnoreCase)));
}
