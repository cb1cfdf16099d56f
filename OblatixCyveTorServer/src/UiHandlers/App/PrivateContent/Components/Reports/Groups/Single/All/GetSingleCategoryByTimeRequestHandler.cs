/*
 * Returns one category's usage as a series over time. Its filters match the by-hour handler's,
 * plus GroupByTime, which sets the size of each time bucket; every returned bucket becomes its own
 * model.
 */
using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Groups.Single.All;

public class GetSingleCategoryByTimeRequestHandler : IRequestHandler<GetSingleCategoryByTimeRequest, GetSingleCategoryByTimeResponse>
{
	private readonly CategoriesService _categoriesService;

	public GetSingleCategoryByTimeRequestHandler(CategoriesService categoriesService)
	{
		_categoriesService = categoriesService;
	}


	public async Task<GetSingleCategoryByTimeResponse> Handle(GetSingleCategoryByTimeRequest request, CancellationToken cancellationToken)
	{
		var categoriesByTime = await _categoriesService.GetCategoriesByTimeAsync(
				categoryName: request.CategoryName,
				from: request.From,
				to: request.To,
				teamId: request.TeamId,
				userIds: request.UserIds,
				groupByTime: request.GroupByTime,
				daysOfWeek: request.DaysOfWeek,
				hoursOfDay: request.HoursOfDay,
				cancellationToken: cancellationToken)
			.ConfigureAwait(false);

		// The service's results keep their order here. ToArray runs the Select once, so the
		// response holds finished models rather than a lazy query that would convert again on each
		// enumeration.
		var singleGroupByTimeUsageModels = categoriesByTime.Select(s => SingleGroupByTimeUsageModel.FromGroupByTimeReportResult(s)).ToArray();
		return new GetSingleCategoryByTimeResponse(singleGroupByTimeUsageModels);
	}
}
