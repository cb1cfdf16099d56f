namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;

/// <summary>
/// Settings <see cref="Category"/> keeping track of the translation key instead of the name.
/// </summary>
public record DefaultCategorySettings(int Id, string TranslationKey, string Color);
