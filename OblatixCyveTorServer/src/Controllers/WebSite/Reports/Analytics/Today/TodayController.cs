using System.Text.Json;
using System.Text.Json.Serialization;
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
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Today;

/// <summary>
/// One row per user for a day (the client's today by default), with the balances since the start
/// of its week and month. No device reports stopwatches to this server, so there are none. The
/// away percentage of a day without work time is NaN, written as the text "NaN".
/// </summary>
[Authorize]
[Route("ui-api/analytics/today")]
public class TodayController(
    GlobalAppSettings globalAppSettings, ControllerTimelineFilterFactory controllerTimelineFilterFactory, DayWorkSummaryReader dayWorkSummaryReader,
    AnalyticsService analyticsService, LastActiveTimeReport lastActiveTimeReport, IUserDatabase userDatabase,
    IClientContextAccessor clientContextAccessor, TranslationCache translationCache) : Controller
{
    /// <summary>
    /// Without named literals the serializer throws on NaN; with them the value goes out as the
    /// string "NaN".
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };

    [HttpGet("")]
    public async Task<IActionResult> Get(DateOnly? date, int? teamId, string[]? userIds, CancellationToken cancellationToken)
    {
        // "Today" is the client's date, not the server's, so the default day follows the client.
        var today = clientContextAccessor.Context.Time.ToDateOnly();
        var day = date ?? today;
        var settings = globalAppSettings.GetSnapshot();
        var weekStart = day.WeekStart(settings.GetGeneralFirstDayOfWeek());
        var monthStart = day.MonthStart();
        // One read covers both balances: it starts at the earlier of week start and month start.
        // For 2 March with the week starting 26 February, it reads 26 February to 2 March.
        var query = DayWorkSummaryQuery.GroupByUser(DateOnlyHelper.Min(weekStart, monthStart), day, null, true) with
        {
            Filter = await controllerTimelineFilterFactory.CreateTimelineFilterAsync(Operation.ViewTimelines, teamId, userIds, false, cancellationToken)
        };
        // A summary keyed by a user id that is not in this list throws in the lookup below.
        var users = (await userDatabase.GetAllUsersAsync(cancellationToken)).ToDictionary(a => a.UserId);
        var summaries = (await dayWorkSummaryReader.GetAsync(query, cancellationToken)).ToDictionary(a => users[a.Key], a => a.Value);
        // Last active times come from their own report query, built from the same team and users.
        var reportQuery = await analyticsService.CreateReportQueryAsync(analyticsService.GetActiveTimeReportGroupTypes(), teamId, userIds, cancellationToken);
        var lastActive = await lastActiveTimeReport.GetAsync(analyticsService.CreateGetLastActiveTimeQuery(GroupByUnit.User, reportQuery), cancellationToken);
        var requiredPresence = settings.GetWorkTimeRequiredPresence();
        var expectedWorkHours = settings.GetWorkTimeExpectedWorkHours();

        // Expected hours are 0 when disabled or unset. The start of required presence is sent in
        // seconds, shifted by the day start.
        return Json(TodayAllViewModel.CreateFromResult(day, today, weekStart, monthStart, lastActive,
            requiredPresence.Enabled, requiredPresence.StartTimeOfDay.StartTimeSpanToSecondsWithDayStartShift(settings.GetDayStartShift()),
            expectedWorkHours.Enabled ? expectedWorkHours.Hours ?? 0 : 0, [], settings.GetExpectedPresenceByUser(), settings.GetExpectedWorkHoursByUser(),
            summaries, await translationCache.GetTranslationAsync(false, cancellationToken)), JsonOptions);
    }
}
