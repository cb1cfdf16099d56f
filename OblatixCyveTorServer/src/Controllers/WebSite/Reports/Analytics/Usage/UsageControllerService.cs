/*
 * Builds usage report view models for a date range and turns them into rows for export.
 * GetUsageViewModelAsync gets a timeline filter for the ViewTimelines operation and runs the group
 * day work summary report with it. It then combines that result with the day start shift,
 * work-free days and additional work days taken from one settings snapshot. The export method
 * calls GetUsageViewModelAsync once per team, or once with no team, always with details on and
 * leave off. It then flattens every view model's detail grid items into rows that follow a
 * translated header row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Server.WorkFreeDays;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.DataExport;
using Oblatix.CyveTor.Shared.DataExport;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Usage;

public class UsageControllerService
{
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ControllerTimelineFilterFactory _controllerTimelineFilterFactory;
    private readonly GroupDayWorkSummaryReport _groupDayWorkSummaryReport;
    private readonly TranslationService _translationService;

    public UsageControllerService(GlobalAppSettings globalAppSettings, ControllerTimelineFilterFactory controllerTimelineFilterFactory, GroupDayWorkSummaryReport groupDayWorkSummaryReport, TranslationService translationService)
    {
        _globalAppSettings = globalAppSettings;
        _controllerTimelineFilterFactory = controllerTimelineFilterFactory;
        _groupDayWorkSummaryReport = groupDayWorkSummaryReport;
        _translationService = translationService;
    }

    /// <summary>
    /// Returns the view models keyed by group name when details are requested with a grouping,
    /// otherwise a single entry keyed by the empty string.
    /// </summary>
    public async Task<Dictionary<string, UsageViewModel>> GetUsageViewModelAsync(DateOnly from, DateOnly to, int? teamId, string[]? userIds, GroupByUnit groupBy, DayOfWeek[]? daysOfWeek, TimeOnlyHoursInterval hoursOfDay, bool includeDetails, bool shouldIncludeLeave, CancellationToken cancellationToken)
    {
        var shouldIncludeTimeline = await _controllerTimelineFilterFactory.CreateTimelineFilterAsync(Operation.ViewTimelines, teamId, userIds, false, cancellationToken);
        // A null daysOfWeek stays null rather than becoming an empty set.
        var groupDayWorkSummaryQuery = new GroupDayWorkSummaryQuery(from, to, shouldIncludeTimeline, groupBy, daysOfWeek?.ToHashSet(), hoursOfDay, teamId);
        var result = await _groupDayWorkSummaryReport.GetAsync(groupDayWorkSummaryQuery, cancellationToken);
        // Every setting used below is read from this one snapshot, so the shift and the day lists
        // agree with each other even if settings change mid-call.
        var snapshot = _globalAppSettings.GetSnapshot();
        var workFreeDays = snapshot.GetWorkFreeDays();
        var additionalWorkDays = snapshot.GetAdditionalWorkDays();
        var usageViewModels = new Dictionary<string, UsageViewModel>();
        // Only this combination splits the result. For example, groups "A" and "B" give two
        // entries, while a default groupBy or includeDetails false gives the one "" entry covering
        // all groups.
        if (includeDetails && groupBy != default)
        {
            foreach (var (group, daySummaries) in result)
            {
                // Wrapping the single group in its own dictionary makes CreateFromResult see only
                // that group's days.
                usageViewModels.Add(group.Name, UsageViewModel.CreateFromResult(from, to, includeDetails, snapshot.GetDayStartShift(), daysOfWeek, workFreeDays, additionalWorkDays, new Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> { { group, daySummaries } }, shouldIncludeLeave));
            }
        }
        else
        {
            usageViewModels.Add("", UsageViewModel.CreateFromResult(from, to, includeDetails, snapshot.GetDayStartShift(), daysOfWeek, workFreeDays, additionalWorkDays, result, shouldIncludeLeave));
        }
        return usageViewModels;
    }

    /// <summary>
    /// Streams the header first, then one row per detail grid item. The row order follows the order
    /// of the teams and then the groups.
    /// </summary>
    public async IAsyncEnumerable<object[]?> GetExportTableWithActiveTimeDetailsForUsersAsync(DateOnly from, DateOnly to, int[]? teamIds, string[]? userIds, GroupByUnit groupBy, DayOfWeek[]? daysOfWeek, TimeOnlyHoursInterval hoursOfDay, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var settings = _globalAppSettings.GetSnapshot();
        var translation = await _translationService.GetTranslationWithoutInvoice(settings.GetDisplayLanguage(), cancellationToken);

        object?[] header = [
                    translation.Mapper["name"],
                    translation.Mapper["date"],
                    translation.Mapper["usage.active"],
                    translation.Mapper["usage.interruptions"],
                    translation.Mapper["usage.away"],
                    translation.Mapper["usage.percentAway"],
                ];
        // The header is yielded before any report query runs, so an empty report still produces
        // exactly this one row.
        yield return header;

        List<KeyValuePair<string, UsageViewModel>> usageViewModels = new();
        if (teamIds is { Length: > 0 })
        {
            foreach (var teamId in teamIds)
            {
                var usageForTeam = await GetUsageViewModelAsync(from, to, teamId, userIds, groupBy, daysOfWeek, hoursOfDay, true, false, cancellationToken);
                // With includeDetails true and a non-default groupBy there is one entry per group
                // name, none when the team has no data; with a default groupBy the single entry is
                // keyed by the empty string. Each team's groups follow the previous team's, so a
                // name two teams share keeps both teams' rows.
                usageViewModels.AddRange(usageForTeam);
            }
        }
        else
        {
            // A null or empty teamIds array means one query without a team restriction.
            usageViewModels = [.. await GetUsageViewModelAsync(from, to, null, userIds, groupBy, daysOfWeek, hoursOfDay, true, false, cancellationToken)];
        }

        var timeSpanFormat = settings.GetDisplayStatisticsTimeSpanFormat();
        var decimalSeparator = settings.GetDisplayDecimalSeparator();
        // Pairs each grid item with its group key. A view model with null grid data or null Items
        // contributes no rows, and with a default groupBy the name column is the empty string.
        foreach (var (group, item) in usageViewModels.SelectMany(a => a.Value.UsageDetailsGridData?.Items ?? Array.Empty<UsageDetailsGridDataItem>(), (a, c) => (a.Key, c)))
        {
            object?[] output =
            [
                group,
                ServerExportHelper.GetDateString(item.Date, settings.GetExportDateTimeFormat(), settings.GetDisplayDateFormat()),
                ServerExportHelper.GetTimespanString(item.Active, timeSpanFormat, decimalSeparator),
                item.Interruptions?.ToString() ?? string.Empty,
                ServerExportHelper.GetTimespanString(item.Away, timeSpanFormat, decimalSeparator),
                item.PercentAway.HasValue ? $"{Math.Round(item.PercentAway.Value)}%" : string.Empty
            ];
            yield return output;
        }
    }
}
