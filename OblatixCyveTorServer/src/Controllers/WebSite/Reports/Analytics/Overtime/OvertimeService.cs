/*
 * Builds overtime reports for a date range, for a team, for users, or for neither. The private
 * result helper adjusts the end date against today and builds a timeline filter for viewing
 * timelines. It then runs the group day work summary report and bundles the outcome with a fresh
 * range service. The public methods all go through that helper: one turns it into a single
 * Overtime, one splits it into details per group name, and the export streams a translated header
 * row followed by one row per detail, collecting results team by team.
 */
using System.Runtime.CompilerServices;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared;
using Oblatix.CyveTor.Server.DataExport;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.CyveTor.Server.Reporting.ReportQueries;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Display;
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Overtime;

public class OvertimeService
{
    /// <summary>
    /// Asked for a new range service on every report run, so no range state is shared between
    /// calls.
    /// </summary>
    private readonly RangeServiceProvider _rangeServiceProvider;
    private readonly GroupDayWorkSummaryReport _groupDayWorkSummaryReport;
    private readonly ControllerTimelineFilterFactory _controllerTimelineFilterFactory;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly TranslationService _translationService;

    public OvertimeService(ControllerTimelineFilterFactory controllerTimelineFilterFactory, GroupDayWorkSummaryReport groupDayWorkSummaryReport, RangeServiceProvider rangeServiceProvider, GlobalAppSettings globalAppSettings, TranslationService translationService)
    {
        _controllerTimelineFilterFactory = controllerTimelineFilterFactory;
        _groupDayWorkSummaryReport = groupDayWorkSummaryReport;
        _rangeServiceProvider = rangeServiceProvider;
        _globalAppSettings = globalAppSettings;
        _translationService = translationService;
    }

    /// <summary>
    /// Runs one report query and passes its grouped summaries, range service, today and
    /// first-in-range flag straight to Overtime.CreateFromResult.
    /// </summary>
    public async Task<Overtime> GetOvertimeAsync(DateOnly from, DateOnly to, int? teamId, string[]? userIds, GroupByUnit groupBy, DayOfWeek[] daysOfWeek, DateOnly today, CancellationToken cancellationToken)
    {
        var overtime = await GetOvertimeResultAsync(from, to, teamId, userIds, groupBy, daysOfWeek, today, cancellationToken);

        return Overtime.CreateFromResult(overtime.RangeService, today, overtime.GroupedDayWorkSummaries, overtime.IsTodayFirstInRange);
    }

    /// <summary>
    /// Results are keyed by group name. Dictionary.Add throws if two groups come back with the same
    /// Name.
    /// </summary>
    public async Task<Dictionary<string, OvertimeDetails[]>> GetOvertimeDetailsAsync(DateOnly from, DateOnly to, int? teamId, string[]? userIds, GroupByUnit groupBy, DayOfWeek[] daysOfWeek, DateOnly today, bool includeLeaveType, CancellationToken cancellationToken)
    {
        var overtime = await GetOvertimeResultAsync(from, to, teamId, userIds, groupBy, daysOfWeek, today, cancellationToken);


        var overtimeDetails = new Dictionary<string, OvertimeDetails[]>();
        // The settings snapshot is taken once, so every group is built with the same work-free and
        // additional work days.
        var snapshot = _globalAppSettings.GetSnapshot();

        foreach (var (summaryGroup, summariesByDate) in overtime.GroupedDayWorkSummaries)
        {
            // Each group is wrapped in its own one-entry dictionary, so CreateFromResult sees only
            // that group's summaries. The start is the caller's from, but the end is the adjusted
            // ToDate from the helper.
            overtimeDetails.Add(summaryGroup.Name, OvertimeDetails.CreateFromResult(overtime.RangeService, daysOfWeek, snapshot.GetWorkFreeDays(), snapshot.GetAdditionalWorkDays(), new Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> { { summaryGroup, summariesByDate } }, from, overtime.ToDate, today, overtime.IsTodayFirstInRange, includeLeaveType));
        }

        return overtimeDetails;
    }

    /// <summary>
    /// A null or empty teamIds array gives one call with a null team, and leave types are never
    /// included in export rows.
    /// </summary>
    public async IAsyncEnumerable<object?[]> GetExportTableWithOvertimeDetailsForUsersAsync(DateOnly from, DateOnly to, int[]? teamIds, string[]? userIds, GroupByUnit groupBy, DayOfWeek[] daysOfWeek, DateOnly today, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var snapshot = _globalAppSettings.GetSnapshot();
        var translation = await _translationService.GetTranslationWithoutInvoice(snapshot.GetDisplayLanguage(), cancellationToken);
        // The header's six columns are in the same order as the data rows yielded below, so both
        // must change together.
        yield return [translation.Mapper["name"], translation.Mapper["date"], translation.Mapper["startTime"], translation.Mapper["endTime"],  translation.Mapper["administration.worktime.title"], translation.Mapper["overtime.title"]];

        var overtime = new List<KeyValuePair<string, OvertimeDetails[]>>();
        if (teamIds is not null && teamIds.Length > 0)
        {
            foreach (var teamId in teamIds)
            {
                var teamOvertime = await GetOvertimeDetailsAsync(from, to, teamId, userIds, groupBy, daysOfWeek, today, false, cancellationToken);
                // A team gives one group per name, or none without data; each team's groups follow
                // the previous team's, so a group name two teams share keeps both teams' rows.
                overtime.AddRange(teamOvertime);
            }
        }
        else
        {
            // The whole list is replaced here instead of merged, which is fine because the
            // empty one created above holds nothing yet.
            overtime = [.. await GetOvertimeDetailsAsync(from, to, null, userIds, groupBy, daysOfWeek, today, false, cancellationToken)];
        }

        // Hour, timespan and decimal formats are read once for all rows, while the date formats
        // are read from the snapshot again for each row.
        var hourFormat = snapshot.GetDisplayHourFormat();
        var timespanFormat = snapshot.GetDisplayStatisticsTimeSpanFormat();
        var decimalSeparator = snapshot.GetDisplayDecimalSeparator();
        // Flattens each group into one row per detail with the group name as the key. For example,
        // {"A": [d1, d2]} yields ("A", d1) then ("A", d2).
        foreach (var item in overtime.SelectMany(x => x.Value, (a, c) => new { Key = a.Key, Item = c }))
        {
            yield return [item.Key, ServerExportHelper.GetDateString(item.Item.Date, snapshot.GetExportDateTimeFormat(), snapshot.GetDisplayDateFormat()), ServerExportHelper.GetTimeOfDayString(item.Item.StartTime, hourFormat), ServerExportHelper.GetTimeOfDayString(item.Item.EndTime, hourFormat), ServerExportHelper.GetTimespanString(item.Item.WorkTime, timespanFormat, decimalSeparator), ServerExportHelper.GetTimespanString(item.Item.Overtime, timespanFormat, decimalSeparator)];
        }
    }

    private async Task<OvertimeResult> GetOvertimeResultAsync(DateOnly from, DateOnly to, int? teamId, string[]? userIds, GroupByUnit groupBy, DayOfWeek[] daysOfWeek, DateOnly today, CancellationToken cancellationToken)
    {
        // The query uses the adjusted toDate, not the requested to, and the flag records where
        // today falls in the range.
        var (toDate, isTodayFirstInRange) = CalculateOvertimeHelper.CalculateToDateRangeForOvertime(from, to, today);
        var filter = await _controllerTimelineFilterFactory.CreateTimelineFilterAsync(Operation.ViewTimelines, teamId, userIds, false, cancellationToken);
        // A null daysOfWeek gives a null set rather than an empty one, because of the
        // null-conditional ToHashSet.
        var query = new GroupDayWorkSummaryQuery(from, toDate, filter, groupBy, daysOfWeek?.ToHashSet(), null, teamId);
        var result = await _groupDayWorkSummaryReport.GetAsync(query, cancellationToken);
        var rangeService = _rangeServiceProvider.Create();
        return new OvertimeResult(rangeService, toDate, isTodayFirstInRange, result);
    }
}
