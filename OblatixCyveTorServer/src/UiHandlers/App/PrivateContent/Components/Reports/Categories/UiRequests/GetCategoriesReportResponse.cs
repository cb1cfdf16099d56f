/*
 * Holds the categories report sent to the UI. The user and team lists are non-nullable, and every
 * other part may be null.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;

public record GetCategoriesReportResponse(
	CategoryModel[]?                Categories,
	CategoriesByHourModel?          CategoriesByHour,
	int[]?                          ChartCategoryDisplayOrder,
	CategoriesByTeamsOrUsersModel[] CategoriesByUser,
	CategoriesByTeamsOrUsersModel[] CategoriesByTeam,
	CategoriesDonutChartModel?      DonutChart
);
