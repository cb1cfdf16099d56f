/*
 * Handles a start/end details request by asking StartEndService for details over the requested
 * dates, team, users and weekdays, then turning the one returned entry's items and header into the
 * response. The request's own GroupBy does not set the grouping here; it only decides whether
 * leave types are included.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.WorkDay;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.StartEnd.Details;

/// <summary>
/// Maps the day-grouped start/end details for a team into response rows plus a header.
/// </summary>
public class StartEndReportDetailsRequestHandler : IRequestHandler<StartEndReportDetailsRequest, StartEndReportDetailsResponse>
{
	private readonly StartEndService _startEndControllerService;

	public StartEndReportDetailsRequestHandler(StartEndService startEndControllerService)
	{
		_startEndControllerService = startEndControllerService;
	}

	public async Task<StartEndReportDetailsResponse> Handle(StartEndReportDetailsRequest request, CancellationToken cancellationToken)
	{
		// Grouping is always by Day, whatever request.GroupBy holds; AnalyticsService parses the
		// day-of-week text before the call.
		var details = await _startEndControllerService.GetDetailsAsync(
			from: request.From,
			to: request.To,
			teamId: request.TeamId,
			userIds: request.UserIds,
			groupBy: GroupByUnit.Day,
			daysOfWeek: AnalyticsService.ParseDaysOfWeek(request.DaysOfWeek),
			shouldIncludeLeave: IncludeLeaveHelper.ShouldIncludeLeaveType((GroupByUnit?)request.GroupBy),
			cancellationToken: cancellationToken);

		// Single throws unless the service returned exactly one entry, so this handler relies on
		// the request resolving to one result.
		var detailsItem = details.Values.Single();

		// When Items is null, the whole chain short-circuits and the response gets a null array,
		// not an empty one; each item's day type is converted to a view model that keeps its name.
		return new StartEndReportDetailsResponse(
			detailsItem.Items?.Select(x => new StartEndReportDetailItemModel(x.Date,
			new DayWorkTypeInfoViewModel(x.DayType.Type.ToDayWorkTypeModel(), x.DayType.Name),
			LeaveTypeModel.Create(x.LeaveType), x.StartTime, x.EndTime, x.AverageActiveTime,
			x.Duration, x.ExpectedDuration, x.DurationDiff, x.ExpectedStartTime, x.ExpectedEndTime)).ToArray(),
			StartEndReportDetailsHeaderModel.CreateFromResult(detailsItem.Header));
	}
}
