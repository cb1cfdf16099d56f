using Oblatix.CyveTor.Server.Client;
using Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared;
using Oblatix.CyveTor.Server.Reporting.Activities;
using Oblatix.CyveTor.Server.Reporting.ReportQueries;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

/// <summary>
/// The signed-in user's dashboard of a day: the header, the progress against the last 60 days, the untagged time of
/// the day and the work history of its month and the two before.
/// </summary>
public class GetPersonalDashboardRequestHandler(
    IUserAccessor userAccessor,
    IClientContextAccessor clientContextAccessor,
    GlobalAppSettings globalAppSettings,
    DayWorkSummaryReader dayWorkSummaryReader,
    ITimelineService timelineService,
    LocalActivityReaderWithCaching activityReader) : IRequestHandler<GetPersonalDashboardRequest, GetPersonalDashboardResponse>
{
    public async Task<GetPersonalDashboardResponse> Handle(GetPersonalDashboardRequest request, CancellationToken cancellationToken)
    {
        var user = userAccessor.User;
        var date = request.Date;
        var today = clientContextAccessor.Context.Time.ToDateOnly();
        var settings = globalAppSettings.GetSnapshot();
        var shift = settings.GetDayStartShift();
        var firstDayOfWeek = settings.GetGeneralFirstDayOfWeek();
        var progressInterval = PersonalDashboardProgressModel.GetDataDateInterval(date);
        var historyInterval = PersonalDashboardWorkHistoryModel.GetDataDateInterval(date);
        // One read covers both intervals, from the earlier start to the later end.
        var from = DateOnlyHelper.Min(progressInterval.Start, historyInterval.Start);
        var to = DateOnlyHelper.Max(progressInterval.End, historyInterval.End);

        // Only the user's own timelines are counted.
        var query = DayWorkSummaryQuery.GroupByUser(from, to, null, false) with { Filter = t => t.OwnerId == user.UserId };
        // A user with no data gets one empty summary for each day of the range.
        var summaries = (await dayWorkSummaryReader.GetAsync(query, cancellationToken).ConfigureAwait(false)).GetValueOrDefault(user.UserId)
                        ?? from.Through(to).Select(d => new DayWorkSummary { Date = d, FirstDayOfWeek = firstDayOfWeek }).ToArray();

        var expectedWorkHours = settings.GetWorkTimeExpectedWorkHours();
        // A per-user expected duration takes precedence. Failing that, the global hours are used
        // when enabled; otherwise there is no expectation.
        var expectedSeconds = CustomWorkTimeSettingsHelper.GetExpectedDurationForUser(user.UserId, settings.GetExpectedWorkHoursByUser())
                              ?? (expectedWorkHours.Enabled ? expectedWorkHours.Hours.ExpectedWorkHoursToSeconds() : null);
        TimeSpanSeconds? expectedWorkTime = expectedSeconds == null ? null : TimeSpanSeconds.FromSeconds(expectedSeconds.Value);
        var presence = settings.GetWorkTimeRequiredPresence();
        // Presence bounds are seconds from the shifted day start. Disabled presence gives two
        // nulls.
        var requiredPresence = presence.Enabled
            ? CustomWorkTimeSettingsHelper.GetRequiredPresenceForUser(user.UserId, presence.StartTimeOfDay.StartTimeSpanToSecondsWithDayStartShift(shift),
                presence.EndTimeOfDay.EndTimeSpanToSecondsWithDayStartShift(shift), settings.GetExpectedPresenceByUser())
            : new Tuple<int?, int?>(null, null);
        // The first activity is moved back by the shift to the date it counts for. Example: with a
        // 4-hour shift, an activity at 02:00 on the 10th counts for the 9th.
        var firstActiveDate = summaries[0].FirstActivityTime?.Start.AddHours(-shift.Hours).ToDateOnly();

        return new GetPersonalDashboardResponse(
            PersonalDashboardHeaderModel.Create(date, user.DisplayName, summaries),
            PersonalDashboardProgressModel.Create(date, shift, expectedWorkTime, ClockTime(requiredPresence.Item1), ClockTime(requiredPresence.Item2), summaries),
            await GetUntaggedTimeAsync(user.UserId, date, shift, cancellationToken).ConfigureAwait(false),
            PersonalDashboardWorkHistoryModel.Create(date, firstActiveDate, summaries, today, firstDayOfWeek, expectedWorkTime));
    }

    /// <summary>
    /// Seconds past midnight wrap around: 90000 seconds gives 01:00.
    /// </summary>
    private static TimeOnly? ClockTime(int? shiftedSeconds) => shiftedSeconds == null ? null : TimeOnly.FromTimeSpan(TimeSpan.FromSeconds(shiftedSeconds.Value % 86400));

    /// <summary>
    /// The active time (applications and web sites) of the shifted day, and the part of it that no tag covers.
    /// </summary>
    private async Task<PersonalDashboardUntaggedTimeModel> GetUntaggedTimeAsync(int userId, DateOnly date, DayStartShift shift, CancellationToken cancellationToken)
    {
        var start = date.RealDayStartTime(shift);
        var end = date.RealDayEndTime(shift);
        var activities = new List<Shared.Reporting.ActivityReport.ActivityReportActivity>();
        // This takes every timeline the caller may see, then keeps only the user's own.
        foreach (var timeline in (await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false)).Where(t => t.OwnerId == userId))
        {
            activities.AddRange(await activityReader.GetActivitiesAsync(timeline, start, end, null, cancellationToken).ConfigureAwait(false));
        }

        // Inactive activities and groups outside the active-time types are left out. An activity
        // without a group counts as type 0.
        var active = Join(activities.Where(a => a.IsActive && DayWorkSummaryCalculator.ActiveTimeReportGroupTypes.Contains(a.Group?.ReportGroupType ?? 0)));
        var tags = Join(activities.Where(a => a.Group?.ReportGroupType == ReportGroupType.Tag));
        // Intervals are joined first, so overlapping activities count once.
        var activeTime = active.Sum(i => (TimeSpanSeconds)(i.End - i.Start));
        // Tagged time is the overlap of the joined active and tag intervals. Example: active
        // 09:00–11:00 and a tag at 10:00–12:00 give one hour tagged and one untagged.
        var taggedTime = active.SelectMany(a => tags.Select(t => t.Clip(a.Start, a.End))).OfType<Interval<DateTime>>().Sum(i => (TimeSpanSeconds)(i.End - i.Start));
        return new PersonalDashboardUntaggedTimeModel(activeTime, taggedTime, activeTime - taggedTime);

        // Each interval is clipped to the shifted day, and intervals outside it drop out.
        Interval<DateTime>[] Join(IEnumerable<Shared.Reporting.ActivityReport.ActivityReportActivity> items) =>
            items.Select(a => Interval.Create(a.StartTime, a.EndTime).Clip(start, end)).OfType<Interval<DateTime>>().JoinIntervals().ToArray();
    }
}
