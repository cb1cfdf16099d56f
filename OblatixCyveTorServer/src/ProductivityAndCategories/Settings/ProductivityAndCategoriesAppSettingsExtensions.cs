/*
 * Reads category lists from global app settings and writes the custom list back. GetCategories
 * joins default, automatic and custom categories; default names are translated through
 * ITranslation, while custom names are used as stored. SetCustomCategories passes a validating
 * sequence to the updater, so its checks run as that sequence is consumed.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;

public static class ProductivityAndCategoriesAppSettingsExtensions
{
    public static IEnumerable<Category> GetCategories(
        this IGlobalAppSettingsSnapshot snapshot,
        ITranslation translation)
    {
        // The order is fixed as defaults, then automatic, then custom, and Concat removes no
        // duplicates across the sources.
        return snapshot.GetDefaultCategories(translation)
            .Concat(snapshot.GetAutomaticCategoriesAsCategories(translation))
            .Concat(snapshot.GetCustomCategories());
    }

    /// <summary>
    /// As an iterator method, nothing is read from the snapshot until the result is enumerated, and
    /// each enumeration reads and translates again.
    /// </summary>
    public static IEnumerable<Category> GetDefaultCategories(
        this IGlobalAppSettingsSnapshot snapshot,
        ITranslation translation)
    {
        // ReSharper disable once LoopCanBeConvertedToQuery
        foreach (Category category in snapshot
            .GetArray<DefaultCategorySettings>("productivityAndCategories.categories.default")
            .Select(c => c.ParseDefaultCategory(translation)))
        {
            yield return category;
        }
    }

    /// <summary>
    /// Same lazy pattern as GetDefaultCategories, but names are not translated.
    /// </summary>
    public static IEnumerable<Category> GetCustomCategories(this IGlobalAppSettingsSnapshot snapshot)
    {
        // ReSharper disable once LoopCanBeConvertedToQuery
        foreach (Category category in snapshot
            .GetArray<CustomCategorySettings>("productivityAndCategories.categories.custom")
            .Select(settings => settings.ParseCustomCategory()))
        {
            yield return category;
        }
    }

    public static void DeleteCustomCategories(this IGlobalAppSettingsUpdater updater) =>
        updater.Delete("productivityAndCategories.categories.custom");

    public static void SetCustomCategories(
        this IGlobalAppSettingsUpdater updater,
        IEnumerable<CustomCategorySettings> customCategories)
    {
        // Validation errors are thrown while Update enumerates the sequence, not before Update is
        // called.
        updater.Update("productivityAndCategories.categories.custom", ValidatedCustomCategories());

        IEnumerable<CustomCategorySettings> ValidatedCustomCategories()
        {
            HashSet<int> customCategoriesIds = [];
            HashSet<string> customCategoriesNames = new(StringComparer.OrdinalIgnoreCase);

            foreach (CustomCategorySettings customCategory in customCategories)
            {
                // IDs up to 1000 are rejected: 1000 throws, 1001 passes.
                if (customCategory.Id <= 1000)
                {
                    throw new ArgumentException($"Custom category id must be greater than 1000: {customCategory}");
                }
                // HashSet.Add returns false for a repeat, so the second item with an already seen
                // ID throws.
                if (!customCategoriesIds.Add(customCategory.Id))
                {
                    throw new ArgumentException($"Duplicate custom category ID: {customCategory}");
                }
                // Names are compared ignoring case, so "Work" and "work" count as duplicates.
                if (!customCategoriesNames.Add(customCategory.Name))
                {
                    throw new ArgumentException($"Duplicate custom category name: {customCategory}");
                }

                yield return customCategory;
            }
        }
    }
}
