/*
 * Display data for one category, holding only the id, name and color copied from a Category.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;

public record CategoryModel(
    int Id,
    string Name,
    string Color)
{
    public static CategoryModel Create(Category category)
    {
        return new CategoryModel(category.Id, category.Name, category.Color);
    }
}
