using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Time;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Usage;

/// <summary>
/// Usage per group, and its export rows; the hours of the day default to the whole day.
/// </summary>
[Authorize]
[Route("ui-api/analytics/usage")]
public class UsageController(UsageControllerService usageControllerService) : Controller
{
    [HttpGet("")]
    public Task<Dictionary<string, UsageViewModel>> Get(DateOnly from, DateOnly to, int? teamId, string[]? userIds, GroupByUnit groupBy,
        DayOfWeek[]? daysOfWeek, int fromHour = 0, int toHour = 24, bool includeDetails = true, CancellationToken cancellationToken = default) =>
        usageControllerService.GetUsageViewModelAsync(from, to, teamId, userIds, groupBy, daysOfWeek,
            new TimeOnlyHoursInterval(new(fromHour), new(toHour)), includeDetails, true, cancellationToken);

    [HttpGet("export")]
    public IAsyncEnumerable<object[]?> Export(DateOnly from, DateOnly to, int[]? teamIds, string[]? userIds, GroupByUnit groupBy,
        DayOfWeek[]? daysOfWeek, int fromHour = 0, int toHour = 24, CancellationToken cancellationToken = default) =>
        usageControllerService.GetExportTableWithActiveTimeDetailsForUsersAsync(from, to, teamIds, userIds, groupBy, daysOfWeek,
            new TimeOnlyHoursInterval(new(fromHour), new(toHour)), cancellationToken);
}
