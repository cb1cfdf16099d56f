/*
 * Serves the analytics productivity timelines over HTTP: an authenticated GET on getActivities
 * passes the timeline key, date, cache id and cancellation token unchanged to the injected
 * activity reader and returns its result.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Productivity;

/// <summary>
/// Activity data endpoint for the productivity and categories timelines in the analytics pages.
/// </summary>
[Route("ui-api/analytics/productivity")]
public class ProductivityController : Controller
{
    private readonly ProductivityAndCategoriesActivityReader _activityReader;

    public ProductivityController(ProductivityAndCategoriesActivityReader activityReader)
    {
        _activityReader = activityReader;
    }

    /// <summary>
    /// Unauthenticated requests are rejected before the action runs, so the reader is reached only
    /// for authenticated users.
    /// </summary>
    [Authorize]
    [HttpGet]
    [Route("getActivities")]
    public async Task<object> GetActivities(string timelineKey, DateOnly date, string cacheId, CancellationToken cancellationToken)
    {
        return await _activityReader.GetActivitiesAsync(timelineKey, date, cacheId, cancellationToken);
    }
}
