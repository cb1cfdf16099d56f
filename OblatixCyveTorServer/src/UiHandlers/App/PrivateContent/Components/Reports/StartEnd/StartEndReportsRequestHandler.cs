using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.StartEnd;

/// <summary>
/// One row of the arrival and departure report: a group's averages and its late and early days.
/// </summary>
public record StartEndReportItem(string? GroupId, string? GroupName, int? AverageStartTime, int? AverageEndTime, int? AverageActiveTime,
    int? AverageAwayTime, int? Duration, int? ExpectedDuration, int? DaysEarlyLeave, int? DaysLateForWork, int? ExpectedStartTime,
    int? ExpectedEndTime, bool DataExists)
{
    /// <summary>
    /// Copies field by field; a field added to StartEndItem must be added here too.
    /// </summary>
    public static StartEndReportItem Create(StartEndItem i) => new(i.GroupId, i.GroupName, i.AverageStartTime, i.AverageEndTime,
        i.AverageActiveTime, i.AverageAwayTime, i.Duration, i.ExpectedDuration, i.DaysEarlyLeave, i.DaysLateForWork, i.ExpectedStartTime,
        i.ExpectedEndTime, i.DataExists);
}

public class StartEndReportsRequestHandler(StartEndService startEndService) : IRequestHandler<StartEndReportsRequest, StartEndReportsResponse>
{
    public async Task<StartEndReportsResponse> Handle(StartEndReportsRequest request, CancellationToken cancellationToken)
    {
        // GroupBy arrives as the numeric value of GroupByUnit, and DaysOfWeek as the raw request
        // text.
        var result = await startEndService.GetAsync(request.From, request.To, request.TeamId, request.UserIds, (GroupByUnit)request.GroupBy,
            AnalyticsService.ParseDaysOfWeek(request.DaysOfWeek)!, cancellationToken).ConfigureAwait(false);
        // Items keep the order in which the service returns them.
        return new StartEndReportsResponse(result.Items.Select(StartEndReportItem.Create).ToArray(), StartEndReportHeader.CreateFromResult(result.Header));
    }
}
