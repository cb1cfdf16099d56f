/*
 * Holds one user-defined category's ID, name and color as stored.
 */
namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;

public record CustomCategorySettings(int Id, string Name, string Color);
