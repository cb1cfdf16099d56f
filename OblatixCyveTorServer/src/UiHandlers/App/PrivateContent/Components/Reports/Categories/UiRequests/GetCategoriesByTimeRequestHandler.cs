/*
 * Answers the categories-by-time UI request. It reads the time data and translation for the
 * request, then takes the report categories from one settings snapshot and sorts them by name. The
 * category ids are ordered by total time, and the time data is turned into rows grouped by the
 * requested unit, using the snapshot's first day of week.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;

public class GetCategoriesByTimeRequestHandler : IRequestHandler<GetCategoriesByTimeRequest, GetCategoriesByTimeResponse>
{
	private readonly CategoriesRequestSourceDataReader _sourceDataReader;
	private readonly GlobalAppSettings                 _appSettings;

	public GetCategoriesByTimeRequestHandler(
		CategoriesRequestSourceDataReader sourceDataReader,
		GlobalAppSettings                 appSettings
	)
	{
		_sourceDataReader = sourceDataReader;
		_appSettings      = appSettings;
	}

	public async Task<GetCategoriesByTimeResponse> Handle(GetCategoriesByTimeRequest request, CancellationToken cancellationToken)
	{
		// The snapshot is taken once, so the category list and the first day of week come from the
		// same settings state.
		var appSettingsSnapshot = _appSettings.GetSnapshot();

		// The third element, the filter, is discarded here, because nothing in this handler
		// queries users.
		var (times, translation, _) = await _sourceDataReader
			.GetAsync(request, cancellationToken)
			.ConfigureAwait(false);

		var reportCategories = appSettingsSnapshot.GetReportCategories(translation)
			.OrderBy(a => a.Name)
			.ToArray();

		var orderCategoryIdsByTotalTimeDesc = reportCategories
			.Select(a => a.Id)
			.GetOrderByTotalTimeDescending(times)
			.ToArray();

		// The factory is given the same name-sorted categories that are returned to the caller.
		var categoriesByTimeRowFactory = new CategoriesByTimeRowFactory(reportCategories);

		var reportRows = categoriesByTimeRowFactory.CreateCategoriesByTimeRows(
			times,
			request.From,
			request.To,
			(GroupByTime)request.GroupByTime,
			appSettingsSnapshot.GetGeneralFirstDayOfWeek()
		).ToArray();

		return new GetCategoriesByTimeResponse(
			reportCategories.Select(CategoryModel.Create).ToArray(),
			orderCategoryIdsByTotalTimeDesc,
			reportRows.Select(CategoriesByTimeRowModel.Create).ToArray()
		);
	}
}
