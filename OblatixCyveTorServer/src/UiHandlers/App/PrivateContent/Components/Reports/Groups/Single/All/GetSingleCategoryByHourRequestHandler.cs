/*
 * Returns one category's usage split by hour of day. Every filter on the request goes unchanged to
 * CategoriesService, and the single result is converted once by
 * SingleGroupByHoursUsageModel.FromByHoursViewModel into the response's Data.
 */
using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Groups.Single.All;

public class GetSingleCategoryByHourRequestHandler : IRequestHandler<GetSingleCategoryByHourRequest, GetSingleCategoryByHourResponse>
{
	private readonly CategoriesService _categoriesService;

	public GetSingleCategoryByHourRequestHandler(CategoriesService categoriesService)
	{
		_categoriesService = categoriesService;
	}

	public async Task<GetSingleCategoryByHourResponse> Handle(GetSingleCategoryByHourRequest request, CancellationToken cancellationToken)
	{
		// ConfigureAwait(false) lets the rest of the method run without returning to the caller's
		// context, since only the service result is used afterwards.
		var singleCategoryUsageByHours = await _categoriesService.GetCategoriesByHoursAsync(
				categoryName: request.CategoryName,
				from: request.From,
				to: request.To,
				teamId: request.TeamId,
				userIds: request.UserIds,
				daysOfWeek: request.DaysOfWeek,
				hoursOfDay: request.HoursOfDay,
				cancellationToken: cancellationToken)
			.ConfigureAwait(false);

		return new GetSingleCategoryByHourResponse(Data: SingleGroupByHoursUsageModel.FromByHoursViewModel(singleCategoryUsageByHours));
	}
}
