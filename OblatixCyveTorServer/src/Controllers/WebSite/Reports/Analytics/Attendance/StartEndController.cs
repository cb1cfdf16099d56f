using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.StartEnd;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;

/// <summary>
/// The export rows of the arrival and departure report: a header row, then a row per group and day.
/// </summary>
[Authorize]
[Route("ui-api/analytics/startEnd")]
public class StartEndController(StartEndService startEndService) : Controller
{
    [HttpGet("export")]
    public IAsyncEnumerable<object[]> Export(DateOnly from, DateOnly to, int[]? teamIds, string[]? userIds, GroupByUnit groupBy, string? daysOfWeek,
        CancellationToken cancellationToken) =>
        startEndService.GetExportTableWithDetailsForUsersAsync(from, to, teamIds!, userIds!, groupBy, AnalyticsService.ParseDaysOfWeek(daysOfWeek)!, cancellationToken);
}
