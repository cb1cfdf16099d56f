/*
 * Carries the categories report filters: a date range, user ids, an optional team, a grouping
 * unit, and the weekday and hour selections as strings.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;

[UiRequest(UiRequestAccess.UserOrBackgroundSystemProcess)]
public record GetCategoriesReportRequest(
	DateOnly  From,
	DateOnly  To,
	string[]  UserIds,
	int?      TeamId,
	int       GroupByUnit,
	string    DaysOfWeek,
	string    HoursOfDay
) : IRequest<GetCategoriesReportResponse>, ICategoriesRequest;
