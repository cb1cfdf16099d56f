/*
 * Converts between ProductivityType values and their setting strings, and between category setting
 * records and Category objects, marking defaults with true as the fourth constructor argument and
 * custom ones with false.
 */
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;

public static class ProductivitySettingsFormatter
{
    /// <summary>
    /// An enum value without a name, such as a cast integer, throws instead of producing a string.
    /// </summary>
    public static string? FormatProductivityType(this ProductivityType? productivityType) =>
        productivityType switch
        {
            null => null,
            ProductivityType.Productive => "Productive",
            ProductivityType.Unproductive => "Unproductive",
            ProductivityType.Ignore => "Ignore",
            _ => throw new ArgumentOutOfRangeException(nameof(productivityType), productivityType, null),
        };

    /// <summary>
    /// With includeIgnores false, "Ignore" maps to null just like a missing value; matching is
    /// case-sensitive, so "productive" throws ArgumentOutOfRangeException.
    /// </summary>
    public static ProductivityType? ParseProductivityType(this string? productivityType, bool includeIgnores) =>
        productivityType switch
        {
            null => null,
            "Productive" => ProductivityType.Productive,
            "Unproductive" => ProductivityType.Unproductive,
            "Ignore" => includeIgnores ? ProductivityType.Ignore : null,
            _ => throw new ArgumentOutOfRangeException(nameof(productivityType), productivityType, null),
        };

    public static Category ParseDefaultCategory(
        this DefaultCategorySettings category,
        ITranslation translation) =>
        new(category.Id, translation.Translate(category.TranslationKey), category.Color, true);

    public static Category ParseCustomCategory(this CustomCategorySettings category) =>
        new(category.Id, category.Name, category.Color, false);

    /// <summary>
    /// Only non-default categories can be written back; a default category throws
    /// ArgumentException.
    /// </summary>
    public static CustomCategorySettings FormatCustomCategory(Category category) =>
        category.IsDefault
            ? throw new ArgumentException($"Cannot format default category")
            : new CustomCategorySettings(category.Id, category.Name, category.Color);
}
