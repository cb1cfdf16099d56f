using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment;

/// <summary>
/// A category that the categorisation service supplied.
/// </summary>
public record AutomaticCategorySetting(int Id, string Name, string TranslationKey, string? ProductivityType, string Color);

public static class AutomaticCategorySettingsExtensions
{
    public static AutomaticCategorySetting[]? GetAutomaticCategories(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<AutomaticCategorySetting[]>("productivityAndCategories.categories.automatic");

    /// <summary>
    /// Automatic categories are not the administrator's own, so they count as default ones.
    /// </summary>
    public static IEnumerable<Category> GetAutomaticCategoriesAsCategories(this IGlobalAppSettingsSnapshot snapshot, ITranslation translation) =>
        (snapshot.GetAutomaticCategories() ?? []).Select(c => new Category(c.Id, c.Name, c.Color, true));
}
