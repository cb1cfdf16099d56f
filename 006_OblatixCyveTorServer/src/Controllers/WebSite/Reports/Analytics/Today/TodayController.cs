using Oblatix.CyveTor.Server.Client;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.LastActiveTime;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Today;

/// <summary>
/// One row per user for a day (the client's today by default), with the balances since the start
/// of its week and month. No device reports stopwatches to this server, so there are none.
/// </summary>
[Authorize]
[Route("ui-api/analytics/today")]
public class TodayController(
    GlobalAppSettings globalAppSettings, ControllerTimelineFilterFactory controllerTimelineFilterFactory, DayWorkSummaryReader dayWorkSummaryReader,
    AnalyticsService analyticsService, LastActiveTimeReport lastActiveTimeReport, IUserDatabase userDatabase,
    IClientContextAccessor clientContextAccessor, TranslationCache translationCache) : Controller
{
    [HttpGet("")]
    public async Task<TodayAllViewModel[]> Get(DateOnly? date, int? teamId, string[]? userIds, CancellationToken cancellationToken)
    {
        var today = clientContextAccessor.Context.Time.ToDateOnly();
        var day = date ?? today;
        var settings = globalAppSettings.GetSnapshot();
        var weekStart = day.AddDays(-(((int)day.DayOfWeek - (int)settings.GetGeneralFirstDayOfWeek() + 7) % 7));
        var monthStart = new DateOnly(day.Year, day.Month, 1);
        var query = DayWorkSummaryQuery.GroupByUser(weekStart < monthStart ? weekStart : monthStart, day, null, true) with
        {
            Filter = await controllerTimelineFilterFactory.CreateTimelineFilterAsync(Operation.ViewTimelines, teamId, userIds, false, cancellationToken)
        };
        var users = (await userDatabase.GetAllUsersAsync(cancellationToken)).ToDictionary(a => a.UserId);
        var summaries = (await dayWorkSummaryReader.GetAsync(query, cancellationToken)).ToDictionary(a => users[a.Key], a => a.Value);
        var reportQuery = await analyticsService.CreateReportQueryAsync(analyticsService.GetActiveTimeReportGroupTypes(), teamId, userIds, cancellationToken);
        var lastActive = await lastActiveTimeReport.GetAsync(analyticsService.CreateGetLastActiveTimeQuery(GroupByUnit.User, reportQuery), cancellationToken);
        var requiredPresence = settings.GetWorkTimeRequiredPresence();
        var expectedWorkHours = settings.GetWorkTimeExpectedWorkHours();

        return TodayAllViewModel.CreateFromResult(day, today, weekStart, monthStart, lastActive,
            requiredPresence.Enabled, requiredPresence.StartTimeOfDay.StartTimeSpanToSecondsWithDayStartShift(settings.GetDayStartShift()),
            expectedWorkHours.Enabled ? expectedWorkHours.Hours ?? 0 : 0, [], settings.GetExpectedPresenceByUser(), settings.GetExpectedWorkHoursByUser(),
            summaries, await translationCache.GetTranslationAsync(false, cancellationToken));
    }
}
