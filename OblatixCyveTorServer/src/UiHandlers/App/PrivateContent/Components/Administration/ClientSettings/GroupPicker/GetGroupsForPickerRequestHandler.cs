/*
 * Lists application, website or document groups for a settings picker, ranked by total tracked
 * time. The picker type is mapped to a report group type, AnalyticsService builds a report query
 * for it, and TopGroupsReports runs that query with no date bounds, every day of the week and a
 * group count of 1000. The results are turned into picker entries and sorted with the largest time
 * first. Each stage logs a progress message, and the finally block logs the end even when
 * authorization or the mapping throws.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.TopGroups;
using Oblatix.CyveTor.Shared.Time;
using JetBrains.Annotations;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.ClientSettings.GroupPicker;

public record GetGroupsForPickerResponse(GroupsPickerGroup[] Groups);

public record GroupsPickerGroup(string DisplayName, string Key, TimeSpanSeconds TotalTime, string Color);

[UsedImplicitly]
public class GetGroupsForPickerRequestHandler : IRequestHandler<GetGroupsForPickerRequest, GetGroupsForPickerResponse>
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly ILogger<GetGroupsForPickerRequestHandler> _logger;
    private readonly AnalyticsService _analyticsService;
    private readonly TopGroupsReports _topGroupsReports;

    public GetGroupsForPickerRequestHandler(
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        ILogger<GetGroupsForPickerRequestHandler> logger,
        AnalyticsService analyticsService,
        TopGroupsReports topGroupsReports
    )
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _logger = logger;
        _analyticsService = analyticsService;
        _topGroupsReports = topGroupsReports;
    }

    public async Task<GetGroupsForPickerResponse> Handle(GetGroupsForPickerRequest request, CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation("Request started");

            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);

            _logger.LogInformation("Get top groups started");

            // Any value outside the three mapped ones throws InvalidOperationException before a
            // query is built.
            var reportGroupType = request.GroupType switch
            {
                PickerGroupType.Application => ReportGroupType.Application,
                PickerGroupType.WebSite => ReportGroupType.WebSite,
                PickerGroupType.Document => ReportGroupType.Document,
                _ => throw new InvalidOperationException("Report group type does not exists"),
            };

            _logger.LogInformation("Create query started");

            var query = await _analyticsService.CreateReportQueryAsync(reportGroupType, null, null, cancellationToken).ConfigureAwait(false);

            _logger.LogInformation("Create query ended");

            // From, To and MonthsOfYear are all null, so the query has no date limits.
            // NumberOfGroups sets the requested count to 1000.
            var result = await _topGroupsReports.GetAsync(
                query: new GetTopGroupsQuery(
                    From: null,
                    To: null,
                    DaysOfWeek: DaysOfWeek.All,
                    MonthsOfYear: null,
                    NumberOfGroups: 1000,
                    Color: null,
                    query
                ),
                cancellationToken
            );

            // Hours become whole seconds by multiplying by 3600 and casting to long, which drops
            // the fraction. For example, 1.5 hours gives 5400, and 2.0004 hours gives 7201.44,
            // which becomes 7201.
            var groups = result
                .GroupReportResults.Select(group => new GroupsPickerGroup(
                    group.Name,
                    group.Key,
                    TimeSpanSeconds.FromSeconds((long)(group.TotalHours * 3600)),
                    group.Color
                ))
                .OrderByDescending(x => x.TotalTime)
                .ToArray();

            _logger.LogInformation("Get all groups ended");
            return new GetGroupsForPickerResponse(groups);
        }
        finally
        {
            // This runs on success and on any exception, so every started request logs an end.
            _logger.LogInformation("Request ended");
        }
    }
}
