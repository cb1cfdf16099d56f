using Oblatix.CyveTor.Server.Links;

namespace Oblatix.CyveTor.Server.Resources.V3;

public record V3TagCombinationListResource(string Href, TagCombinationResource[] TagCombinations)
{
    /// <summary>
    /// A null tag combination list becomes an empty array. The href always comes from uris, not
    /// from the source resource.
    /// </summary>
    public static V3TagCombinationListResource CreateV3TagCombinationListResource(TagCombinationListResource resource, IUris uris) =>
        new(uris.TagCombinationList, resource.TagCombinations ?? []);
}
