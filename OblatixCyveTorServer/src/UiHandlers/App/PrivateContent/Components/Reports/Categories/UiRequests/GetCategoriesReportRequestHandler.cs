/*
 * Builds the full categories report from one settings snapshot and one read of source data. The
 * time data, translation and filter come from the shared reader. The filter feeds the active-user
 * query for the same dates. The category models, their order by total time and the time data then
 * feed several views: by hour (using the day start shift), by user, by team (via a lookup of all
 * teams) and a donut chart.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.ActiveUsers;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;

public class GetCategoriesReportRequestHandler : IRequestHandler<GetCategoriesReportRequest, GetCategoriesReportResponse>
{
	private readonly CategoriesRequestSourceDataReader _sourceDataReader;
	private readonly TeamDatabase                      _teamDatabase;
	private readonly GlobalAppSettings                 _globalAppSettings;
	private readonly ActiveUserReader                  _activeUserReader;

	public GetCategoriesReportRequestHandler(
		CategoriesRequestSourceDataReader sourceDataReader,
		TeamDatabase                      teamDatabase,
		GlobalAppSettings                 globalAppSettings,
		ActiveUserReader                  activeUserReader
	)
	{
		_sourceDataReader  = sourceDataReader;
		_teamDatabase      = teamDatabase;
		_globalAppSettings = globalAppSettings;
		_activeUserReader  = activeUserReader;
	}

	public async Task<GetCategoriesReportResponse> Handle(GetCategoriesReportRequest request, CancellationToken cancellationToken)
	{
		var snapshot = _globalAppSettings.GetSnapshot();

		// Unlike the by-time handler, this handler keeps the filter, so the active-user query
		// matches the same selection.
		var (times, translation, filter) = await _sourceDataReader
			.GetAsync(request, cancellationToken)
			.ConfigureAwait(false);

		// Users are keyed by UserId, and ToDictionaryAsync throws if the query yields the same
		// user id twice.
		var userById = await _activeUserReader.GetActiveUsersAsync(new ActiveUserQuery(request.From, request.To, null, filter), cancellationToken)
			.ToDictionaryAsync(a => a.UserId, cancellationToken: cancellationToken)
			.ConfigureAwait(false);

		var teams      = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
		// All teams are keyed by TeamId for the per-team grouping, and a repeated TeamId would
		// make ToDictionary throw.
		var teamsById  = teams.ToDictionary(a => a.TeamId);

		var categories = snapshot.GetReportCategories(translation).OrderBy(a => a.Name).Select(CategoryModel.Create).ToArray();

		var categoryIdsOrderedByTotalTimeDesc = categories.Select(a => a.Id).GetOrderByTotalTimeDescending(times).ToArray();

		var categoriesByHourModel = CategoriesByHourModel.Create(categories, categoryIdsOrderedByTotalTimeDesc, times, snapshot.GetDayStartShift());

		// Per-user data is materialised once, so the user view and the team view are both built
		// from the same array.
		var userCategories = CategoriesByTeamsOrUsersModel
			.GetUserCategories(userById, categories.Select(a => a.Id).ToArray(), times)
			.ToArray();

		var categoriesByUser = CategoriesByTeamsOrUsersModel.CreateByUser(userCategories).ToArray();

		var categoriesByTeam = CategoriesByTeamsOrUsersModel.CreateByTeam(userCategories, teamsById).ToArray();

		var donutChart = CategoriesDonutChartModel.Create(times, categories, categoryIdsOrderedByTotalTimeDesc, translation, snapshot);

		return new GetCategoriesReportResponse(categories, categoriesByHourModel, categoryIdsOrderedByTotalTimeDesc, categoriesByUser, categoriesByTeam, donutChart);
	}
}
