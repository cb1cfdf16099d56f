/*
 * Maps each productivity type to a display entry with a translated name and a CSS color variable.
 * The enumerating Get yields Productive, Unproductive and then Ignore by calling the single-type
 * Get.
 */
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;

public record ProductivityTypeName(ProductivityType ProductivityType, string Name, string Color);

public static class ProductivityTypeNames
{
    /// <summary>
    /// Being an iterator, this method looks up each translation only when that item is enumerated,
    /// and looks it up again on each new enumeration.
    /// </summary>
    public static IEnumerable<ProductivityTypeName> Get(ITranslation translation)
    {
        yield return Get(translation, ProductivityType.Productive);
        yield return Get(translation, ProductivityType.Unproductive);
        yield return Get(translation, ProductivityType.Ignore);
    }

    public static ProductivityTypeName Get(ITranslation translation, ProductivityType productivityType)
    {
        // Ignore uses the plain "ignore" key and an empty color. Any value other than the three
        // listed throws ArgumentOutOfRangeException.
        return productivityType switch
        {
            ProductivityType.Productive => new(ProductivityType.Productive, translation.Translate("productivitySection.productive"),
                Color: "var(--productivity-productive-bg)"),
            ProductivityType.Unproductive => new(ProductivityType.Unproductive, translation.Translate("productivitySection.unproductive"),
                Color: "var(--productivity-unproductive-bg)"),
            ProductivityType.Ignore => new(ProductivityType.Ignore, translation.Translate("ignore"), Color: ""),
            _ => throw new ArgumentOutOfRangeException(nameof(productivityType), productivityType, null)
        };
    }
}
