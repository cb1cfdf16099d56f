/*
 * Builds the list of groups shown in the auto-tag rule group picker for a timeline schema. The
 * handler maps the schema name to one or two report group types. For each type it builds a report
 * query through AnalyticsService and runs a top-groups report with no date limits. The results
 * from every type are merged into one list, turned into picker models with their total time in
 * whole seconds, and sorted by that time.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.TopGroups;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

[UiRequest(UiRequestAccess.EventProject)]
public record GetGroupsForAutoTagRuleGroupPickerRequest(string TimelineSchemaName)
    : IRequest<GetGroupsForAutoTagRuleGroupPickerResponse>;

public record GetGroupsForAutoTagRuleGroupPickerResponse(GroupsPickerGroupModel[] Groups);

public record GroupsPickerGroupModel(
    string DisplayName,
    string DisplayKey,
    int GroupType,
    string IconHash,
    string Color,
    TimeSpanSeconds TotalTime);

public class GetGroupsForAutoTagRuleGroupPickerRequestHandler
    : IRequestHandler<GetGroupsForAutoTagRuleGroupPickerRequest, GetGroupsForAutoTagRuleGroupPickerResponse>
{
    private readonly AnalyticsService _analyticsService;
    private readonly TopGroupsReports _topGroupsReports;

    public GetGroupsForAutoTagRuleGroupPickerRequestHandler(AnalyticsService analyticsService,
        TopGroupsReports topGroupsReports)
    {
        _analyticsService = analyticsService;
        _topGroupsReports = topGroupsReports;
    }

    public async Task<GetGroupsForAutoTagRuleGroupPickerResponse> Handle(
        GetGroupsForAutoTagRuleGroupPickerRequest request, CancellationToken cancellationToken)
    {
        IEnumerable<ReportGroupType> reportGroupTypes;
        // The documents schema is the one case that covers two group types, so applications and
        // documents end up in a single picker list. Every other schema name goes through
        // ReportGroupTypeMap and yields exactly one type.
        if (request.TimelineSchemaName == "CyveTor/Documents")
        {
            reportGroupTypes = new[] { ReportGroupType.Application, ReportGroupType.Document };
        }
        else
        {
            var groupType = ReportGroupTypeMap.GetGroupType(request.TimelineSchemaName);
            reportGroupTypes = new[] { groupType };
        }

        var allGroups = new List<GroupReportResult>();

        foreach (var reportGroupType in reportGroupTypes)
        {
            var reportQuery = await _analyticsService
                .CreateReportQueryAsync(reportGroupType, null, null, cancellationToken, false)
                .ConfigureAwait(false);

            // Null begin and end dates with all days of week ask for totals over the whole
            // recorded history. DataCount is set to 1000 separately for each group type, so the
            // documents case sends two such queries.
            var queryForGroupType = new GetTopGroupsQuery(
                BeginDate: null,
                EndDate: null,
                DaysOfWeek: DaysOfWeek.All,
                DaysOfMonth: null,
                DataCount: 1000,
                ClientTimestamp: null,
                CommonReportQuery: reportQuery
            );

            var topGroupsReportResults =
                await _topGroupsReports.GetAsync(queryForGroupType, cancellationToken).ConfigureAwait(false);

            // Results are appended in loop order, applications before documents; the final order
            // comes only from the sort below.
            allGroups.AddRange(topGroupsReportResults.GroupReportResults);
        }

        // Hours become whole seconds by multiplying by 3600 and truncating, so 1.5 hours gives
        // 5400 and 0.0001 hours (0.36 s) gives 0. The group type enum is cast through byte before
        // being stored as int. Sorting after the merge interleaves applications and documents by
        // total time instead of keeping them grouped by type.
        var groups = allGroups.Select(a => new GroupsPickerGroupModel(
                DisplayName: a.Name,
                DisplayKey: a.Key,
                GroupType: (byte)a.ReportGroupType,
                IconHash: a.IconHash,
                Color: a.Color,
                TotalTime: TimeSpanSeconds.FromSeconds((long)(a.TotalHours * 3600d))))
            .OrderByDescending(a => a.TotalTime).ToArray();

        return new GetGroupsForAutoTagRuleGroupPickerResponse(groups);
    }
}
