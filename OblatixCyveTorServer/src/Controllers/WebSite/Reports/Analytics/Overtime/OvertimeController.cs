using Oblatix.CyveTor.Server.Client;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Overtime;

/// <summary>
/// Overtime per group, its days, and its export rows; today is the client's. Days of the week
/// are given as "1,2" (all when left out).
/// </summary>
[Authorize]
[Route("ui-api/analytics/overtime")]
public class OvertimeController(OvertimeService overtimeService, IClientContextAccessor clientContextAccessor) : Controller
{
    /// <summary>
    /// Today follows the client's clock, so which days count depends on the client's date rather
    /// than the server's.
    /// </summary>
    private DateOnly Today => clientContextAccessor.Context.Time.ToDateOnly();

    /// <summary>
    /// When ParseDaysOfWeek gives null, every day of the week is used.
    /// </summary>
    [HttpGet("")]
    public Task<Overtime> Get(DateOnly from, DateOnly to, int? teamId, string[]? userIds, GroupByUnit groupBy, string? daysOfWeek, CancellationToken cancellationToken) =>
        overtimeService.GetOvertimeAsync(from, to, teamId, userIds, groupBy, AnalyticsService.ParseDaysOfWeek(daysOfWeek) ?? DaysOfWeek.All, Today, cancellationToken);

    [HttpGet("details")]
    public Task<Dictionary<string, OvertimeDetails[]>> GetDetails(DateOnly from, DateOnly to, int? teamId, string[]? userIds, GroupByUnit groupBy, string? daysOfWeek, CancellationToken cancellationToken) =>
        overtimeService.GetOvertimeDetailsAsync(from, to, teamId, userIds, groupBy, AnalyticsService.ParseDaysOfWeek(daysOfWeek) ?? DaysOfWeek.All, Today, true, cancellationToken);

    /// <summary>
    /// Export takes several teams through teamIds, while Get and details take one teamId. Rows are
    /// streamed.
    /// </summary>
    [HttpGet("export")]
    public IAsyncEnumerable<object?[]> Export(DateOnly from, DateOnly to, int[]? teamIds, string[]? userIds, GroupByUnit groupBy, string? daysOfWeek, CancellationToken cancellationToken) =>
        overtimeService.GetExportTableWithOvertimeDetailsForUsersAsync(from, to, teamIds, userIds, groupBy, AnalyticsService.ParseDaysOfWeek(daysOfWeek) ?? DaysOfWeek.All, Today, cancellationToken);
}
