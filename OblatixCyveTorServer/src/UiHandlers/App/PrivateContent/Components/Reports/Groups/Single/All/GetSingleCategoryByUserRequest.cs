/*
 * Defines a mediator request, marked with UiRequest, that carries a date range, category name and
 * optional user, team, day and hour filters, plus its array-wrapping response record.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Groups.Single.All;

[UiRequest]
public record GetSingleCategoryByUserRequest(DateOnly From, DateOnly To, string CategoryName, int? MaxResultCount, string[]? UserIds, int? TeamId,
	int GroupByUnit, string? DaysOfWeek, string? HoursOfDay) : IRequest<GetSingleCategoryByUserResponse>;

public record GetSingleCategoryByUserResponse(SingleGroupByUserUsageModel[] Data);
