using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Time;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Usage;

/// <summary>
/// Usage per group, and its export rows. Days of the week are given as "1,2" and hours of the
/// day as "8-17"; left out, all count.
/// </summary>
[Authorize]
[Route("ui-api/analytics/usage")]
public class UsageController(UsageControllerService usageControllerService) : Controller
{
    /// <summary>
    /// Used when hoursOfDay is left out, so every hour from 0 to 24 counts.
    /// </summary>
    private static readonly TimeOnlyHoursInterval WholeDay = new(new(0), new(24));

    /// <summary>
    /// Get takes one team; Export takes several.
    /// </summary>
    [HttpGet("")]
    public Task<Dictionary<string, UsageViewModel>> Get(DateOnly from, DateOnly to, int? teamId, string[]? userIds, GroupByUnit groupBy,
        string? daysOfWeek, string? hoursOfDay, bool includeDetails = true, CancellationToken cancellationToken = default) =>
        usageControllerService.GetUsageViewModelAsync(from, to, teamId, userIds, groupBy, AnalyticsService.ParseDaysOfWeek(daysOfWeek),
            AnalyticsService.ParseHoursOfDay(hoursOfDay) ?? WholeDay, includeDetails, true, cancellationToken);

    /// <summary>
    /// Rows are streamed as they are produced, and a row may be null.
    /// </summary>
    [HttpGet("export")]
    public IAsyncEnumerable<object[]?> Export(DateOnly from, DateOnly to, int[]? teamIds, string[]? userIds, GroupByUnit groupBy,
        string? daysOfWeek, string? hoursOfDay, CancellationToken cancellationToken = default) =>
        usageControllerService.GetExportTableWithActiveTimeDetailsForUsersAsync(from, to, teamIds, userIds, groupBy, AnalyticsService.ParseDaysOfWeek(daysOfWeek),
            AnalyticsService.ParseHoursOfDay(hoursOfDay) ?? WholeDay, cancellationToken);
}
