/*
 * Gathers the inputs that a categories report needs from the request parameters. It fetches the
 * cached translation and builds a timeline filter for the view-timelines operation. It then parses
 * the day and hour selections and queries category times within the date range under that filter.
 * The same filter instance that scoped the query is returned with the times.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Categories;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.TranslationServices;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;

public class CategoriesRequestSourceDataReader
{
    private readonly TranslationCache _translationCache;
    private readonly UserHourGroupTimeReader _userHourGroupTimeReader;
    private readonly ControllerTimelineFilterFactory _timelineFilterFactory;

    public CategoriesRequestSourceDataReader(
        TranslationCache translationCache,
        UserHourGroupTimeReader userHourGroupTimeReader,
        ControllerTimelineFilterFactory timelineFilterFactory)
    {
        _translationCache = translationCache;
        _userHourGroupTimeReader = userHourGroupTimeReader;
        _timelineFilterFactory = timelineFilterFactory;
    }
    
    /// <summary>
    /// Unpacks the request interface into the explicit overload. For GetCategoriesByTimeRequest,
    /// GroupByTime is not passed on, so grouping is left to the caller.
    /// </summary>
    public Task<CategoriesRequestSourceData> GetAsync(ICategoriesRequest request, CancellationToken cancellationToken = default)
    {
        return GetAsync(request.From, request.To, request.UserIds, request.TeamId, request.DaysOfWeek, request.HoursOfDay, cancellationToken);
    }

    public async Task<CategoriesRequestSourceData> GetAsync(
        DateOnly from,
        DateOnly to,
        string[] userIds,
        int? teamId,
        string daysOfWeek,
        string hoursOfDay,
        CancellationToken cancellationToken = default)
    {
        // The profiler scope is disposed at method exit, so the timing covers the whole load,
        // including every awaited call.
        using var _ = Profiler.Task(nameof(CategoriesRequestSourceDataReader) + '.' + nameof(GetAsync));
        var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);
        // Built before the query because the query takes this filter as its scope.
        var timelineFilter = await _timelineFilterFactory.CreateTimelineFilterAsync(Operation.ViewTimelines, teamId, userIds, true, cancellationToken).ConfigureAwait(false);
        // A null parse result stays null rather than becoming an empty set. The hours selection is
        // passed to the query as parsed, without conversion.
        var daysOfWeekHashSet = AnalyticsService.ParseDaysOfWeek(daysOfWeek)?.ToHashSet();

        var userHourGroupTimeQuery = new UserHourGroupTimeQuery(
            from,
            to,
            timelineFilter,
            daysOfWeekHashSet,
            AnalyticsService.ParseHoursOfDay(hoursOfDay));
        
        // Materializes the async stream so the record holds a fixed array. The token also cancels
        // the enumeration.
        var times = await _userHourGroupTimeReader.GetCategoriesAsync(userHourGroupTimeQuery, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);

        return new CategoriesRequestSourceData(times, translation, timelineFilter);
    }
}
