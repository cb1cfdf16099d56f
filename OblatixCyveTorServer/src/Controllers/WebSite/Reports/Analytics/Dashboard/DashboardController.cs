/*
 * Serves the analytics dashboard through one authorized GET that gathers settings, every user and
 * per-user daily work summaries, then passes them to DashboardViewModel.CreateFromResult.
 * CalculateOvertimeHelper cuts the requested range to an end date and reports whether the work
 * time net presence lies in the future. The summaries are limited by a timeline filter built from
 * the team and user selection, and each one is keyed by its user record before the view model is
 * built.
 */
using Oblatix.CyveTor.Server.Client;
using Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared;
using Oblatix.CyveTor.Server.Reporting.ReportQueries;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Dashboard;

[Route("ui-api/analytics/dashboard")]
public class DashboardController : Controller
{
    private readonly RangeServiceProvider _rangeServiceProvider;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ControllerTimelineFilterFactory _controllerTimelineFilterFactory;
    private readonly DayWorkSummaryReader _dayWorkSummaryReader;
    private readonly IUserDatabase _userDatabase;
    private readonly IClientContextAccessor _clientContextAccessor;

    public DashboardController(
        RangeServiceProvider rangeServiceProvider, GlobalAppSettings globalAppSettings,
        ControllerTimelineFilterFactory controllerTimelineFilterFactory, DayWorkSummaryReader dayWorkSummaryReader,
        IUserDatabase userDatabase, IClientContextAccessor clientContextAccessor)
    {
        _rangeServiceProvider = rangeServiceProvider;
        _globalAppSettings = globalAppSettings;
        _controllerTimelineFilterFactory = controllerTimelineFilterFactory;
        _dayWorkSummaryReader = dayWorkSummaryReader;
        _userDatabase = userDatabase;
        _clientContextAccessor = clientContextAccessor;
    }

    [Authorize]
    [HttpGet]
    [Route("")]
    public async Task<object> Get(
        DateOnly from, DateOnly to, int? teamId, string[] userIds, CancellationToken cancellationToken)
    {
        // Today's date comes from the client context's time, and it decides the end date chosen
        // for the overtime range.
        var todayLocalDate = _clientContextAccessor.Context.Time.ToDateOnly();
        var settings = _globalAppSettings.GetSnapshot();
        //WorkTimeNetPresence - calculate overtime
        var (overtimeCalculationToDate, workTimeNetPresenceIsFuture) = CalculateOvertimeHelper.CalculateToDateRangeForOvertime(from, to, todayLocalDate);
        var expectedPresenceByUser = CustomWorkTimeSettingsHelper.GetExpectedPresenceByUser(settings);
        var rangeService = _rangeServiceProvider.Create();
        var requiredPresence = settings.GetWorkTimeRequiredPresence();
        var expectedWorkHours = settings.GetWorkTimeExpectedWorkHours();

        var dayStartShift = settings.GetDayStartShift();

        // All server users are loaded so that summaries can be matched to user records by id, and
        // ToDictionary throws if two users share a UserId.
        var serverUsers = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
        var users = serverUsers.ToDictionary(a => a.UserId);

        // The query runs from from to overtimeCalculationToDate rather than to, and the with
        // expression copies it with only Filter replaced.
        var query = DayWorkSummaryQuery.GroupByUser(from, overtimeCalculationToDate, null, true) with//WorkTimeNetPresence - calculate overtime to today only
        {
            Filter = await _controllerTimelineFilterFactory.CreateTimelineFilterAsync(Operation.ViewTimelines, teamId, userIds, false, cancellationToken)
        };

        var summaries = await _dayWorkSummaryReader.GetAsync(query, cancellationToken);
        // The indexer throws KeyNotFoundException when a summary's user id is not among the loaded
        // users.
        var summariesWithUsers = summaries.ToDictionary(a => users[a.Key], a => a.Value);

        // Expected work hours are passed as null when that setting is disabled, and the required
        // presence start and end are turned into seconds with the day start shift applied.
        return DashboardViewModel.CreateFromResult(
            from, overtimeCalculationToDate, todayLocalDate, summariesWithUsers,
            expectedWorkHours.Enabled ? expectedWorkHours.Hours : null,
            requiredPresence.StartTimeOfDay.StartTimeSpanToSecondsWithDayStartShift(dayStartShift),
            requiredPresence.EndTimeOfDay.EndTimeSpanToSecondsWithDayStartShift(dayStartShift), dayStartShift,
            rangeService, expectedPresenceByUser, workTimeNetPresenceIsFuture);
    }
}
