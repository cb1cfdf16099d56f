using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment;

/// <summary>
/// A category that the categorisation service supplied.
/// </summary>
public record AutomaticCategorySetting(int Id, string Name, string TranslationKey, string? ProductivityType, string Color);

public static class AutomaticCategoriesSettingsExtensions
{
    /// <summary>
    /// The same key is used for reading, writing and deleting the stored list.
    /// </summary>
    private const string Key = "productivityAndCategories.categories.automatic";

    /// <summary>
    /// Null when the list was never stored or has been deleted.
    /// </summary>
    public static AutomaticCategorySetting[]? GetAutomaticCategories(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<AutomaticCategorySetting[]>(Key);

    /// <summary>
    /// Automatic categories are not the administrator's own, so they count as default ones.
    /// </summary>
    public static IEnumerable<Category> GetAutomaticCategoriesAsCategories(this IGlobalAppSettingsSnapshot snapshot, ITranslation translation) =>
        (snapshot.GetAutomaticCategories() ?? []).Select(c => new Category(c.Id, c.Name, c.Color, true));

    /// <summary>
    /// Off unless it has been set.
    /// </summary>
    public static bool GetAutomaticCategoriesEnabled(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<bool?>("productivityAndCategories.automaticCategories.enabled") ?? false;

    public static void SetAutomaticCategoriesEnabled(this IGlobalAppSettingsUpdater updater, bool enabled) =>
        updater.Update("productivityAndCategories.automaticCategories.enabled", enabled);

    public static void SetAutomaticCategoriesETag(this IGlobalAppSettingsUpdater updater, string? eTag) =>
        updater.Update("productivityAndCategories.automaticCategories.eTag", eTag);

    public static void SetAutomaticCategories(this IGlobalAppSettingsUpdater updater, AutomaticCategorySetting[] categories) =>
        updater.Update(Key, categories);

    public static void DeleteAutomaticCategories(this IGlobalAppSettingsUpdater updater) => updater.Delete(Key);
}
