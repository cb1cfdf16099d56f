/*
 * Response for that report: category models, chart display order and rows.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;

public record GetCategoriesByTimeResponse(CategoryModel[] Categories, int[] ChartCategoryDisplayOrder, CategoriesByTimeRowModel[] Rows);
