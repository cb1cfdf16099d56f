using Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries;

/// <summary>
/// Turns the active activities (applications and web sites) of timelines into one summary a day (shifted by the day
/// start shift) per user, or per user's device, against the work calendar, the work-time settings and the leaves.
/// </summary>
public class DayWorkSummaryCalculator(
    ITimelineService timelineService,
    IActivityReportDatabase activityReportDatabase,
    GlobalAppSettings globalAppSettings,
    RangeServiceProvider rangeServiceProvider,
    LeaveService leaveService,
    LeaveTypeDatabase leaveTypeDatabase,
    IUserDatabase userDatabase)
{
    /// <summary>
    /// Only these group types count as active time, both in the activities read and in the
    /// first-activity bounds.
    /// </summary>
    public static readonly ReportGroupType[] ActiveTimeReportGroupTypes = [ReportGroupType.Application, ReportGroupType.WebSite];

    public async Task<Dictionary<(int UserId, string? EnvironmentId), GroupDayWorkSummary[]>> GetAsync(DateOnly from, DateOnly to,
        Func<Timeline, bool>? filter, bool byDevice, TimeOnlyHoursInterval? hoursOfDay, CancellationToken cancellationToken)
    {
        var settings = globalAppSettings.GetSnapshot();
        var shift = settings.GetDayStartShift();
        var rangeService = rangeServiceProvider.Create();
        var expectedWorkHours = settings.GetWorkTimeExpectedWorkHours();
        var expectedWorkHoursByUser = settings.GetExpectedWorkHoursByUser();
        var presence = settings.GetWorkTimeRequiredPresence();
        var presenceByUser = settings.GetExpectedPresenceByUser();
        var firstDayOfWeek = settings.GetGeneralFirstDayOfWeek();

        var timelines = (await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false)).Where(filter ?? (_ => true)).ToArray();
        var publishKeys = timelines.Select(t => t.PublishKey).ToArray();
        // The span is widened by the day start shift, so every shifted day from from to to is read
        // whole.
        var activities = (await activityReportDatabase.GetActivitiesAsync(publishKeys, from.RealDayStartTime(shift), to.RealDayEndTime(shift), cancellationToken)
                .ConfigureAwait(false))
            .Where(a => a.IsActive && a.Group != null && ActiveTimeReportGroupTypes.Contains(a.Group.ReportGroupType))
            .ToLookup(a => a.PublishKey);
        // The bounds are not limited to the span, so the first activity can lie before from.
        var bounds = await activityReportDatabase.GetActivityBoundsAsync(publishKeys, ActiveTimeReportGroupTypes, cancellationToken).ConfigureAwait(false);
        var users = (await userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(u => u.UserId);
        var leaveTypes = (await leaveTypeDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(t => t.Id);
        var leaves = await leaveService.GetAsync(new LeaveQuery(timelines.Select(t => t.OwnerId).Distinct().ToArray(), from, to, true), cancellationToken)
            .ConfigureAwait(false);

        // One key per user, or per user and device with byDevice. Without byDevice, EnvironmentId
        // is null.
        return timelines.GroupBy(t => (t.OwnerId, byDevice ? t.EnvironmentId : null)).ToDictionary(g => g.Key, g =>
        {
            var userId = g.Key.OwnerId;
            var userActivities = g.SelectMany(t => activities[t.PublishKey]).ToArray();
            // The earliest first activity across the group's timelines, or null if none of them
            // has any.
            var firstActivity = g.Where(t => bounds.ContainsKey(t.PublishKey)).Select(t => bounds[t.PublishKey]).OrderBy(b => b.First).Cast<(DateTime First, DateTime Last)?>()
                .FirstOrDefault();
            // Moved back by the shift to find its day: with a 4-hour shift, 2:00 on the 5th
            // belongs to the 4th.
            var firstActiveDate = firstActivity?.First.AddHours(-shift.Hours).ToDateOnly();
            var name = users.TryGetValue(userId, out var user) ? user.DisplayName : userId.ToString();
            UserNameAndColorPair[] userNames = [new(name, RandomColorGenerator.GetRandomColor(name).ToRgbString())];
            // A per-user duration wins over the global one. Otherwise the global hours apply if
            // enabled, else zero.
            var expectedSeconds = CustomWorkTimeSettingsHelper.GetExpectedDurationForUser(userId, expectedWorkHoursByUser)
                                  ?? (expectedWorkHours.Enabled ? expectedWorkHours.Hours.ExpectedWorkHoursToSeconds() : 0);
            var requiredPresence = presence.Enabled
                ? CustomWorkTimeSettingsHelper.GetRequiredPresenceForUser(userId, presence.StartTimeOfDay.StartTimeSpanToSecondsWithDayStartShift(shift),
                    presence.EndTimeOfDay.EndTimeSpanToSecondsWithDayStartShift(shift), presenceByUser)
                : new Tuple<int?, int?>(null, null);

            return from.Through(to).Select(date =>
            {
                // This is the date's own midnight, not the shifted day start.
                var midnight = date.ToDateTime(TimeOnly.MinValue);
                // hoursOfDay filters by the hour an activity starts in, not by overlap. Activities
                // are then clipped to the shifted day, and overlapping ones are merged.
                var intervals = userActivities
                    .Where(a => hoursOfDay == null || hoursOfDay.ContainsStartHour(new TimeOnlyHours(a.StartTime.Hour)))
                    .Select(a => Interval.Create(a.StartTime, a.EndTime).Clip(date.RealDayStartTime(shift), date.RealDayEndTime(shift)))
                    .OfType<Interval<DateTime>>()
                    .JoinIntervals()
                    .ToArray();
                // Work time runs from the first to the last active moment, gaps included. For
                // example, 9:00-12:00 and 13:00-17:00 give 8 h of work, 7 h active, 1 h away and
                // one interruption.
                WorkInterval? work = intervals.Length == 0 ? null : new WorkInterval(intervals[0].Start, intervals[^1].End);
                var workTime = work == null ? TimeSpanSeconds.Zero : (TimeSpanSeconds)(work.Value.End - work.Value.Start);
                var activeTime = intervals.Sum(i => (TimeSpanSeconds)(i.End - i.Start));
                // Only the first leave covering the date counts.
                var leave = leaves.FirstOrDefault(l => l.UserId == userId && l.From <= date && date <= l.To);
                // With no activity ever, firstActiveDate is null and this is false, so the day is
                // never expected work.
                var isAfterFirstActivityTime = firstActiveDate <= date;
                var shouldBeAtWork = rangeService.IsWorkDay(date) && leave == null && isAfterFirstActivityTime;
                return new GroupDayWorkSummary
                {
                    UserId = userId,
                    EnvironmentId = g.Key.Item2,
                    Date = date,
                    DayInterval = work == null ? null : Interval.Create(ClockTime(work.Value.Start, midnight, false), ClockTime(work.Value.End, midnight, true)),
                    WorkTime = workTime,
                    ActiveTime = activeTime,
                    AwayTime = workTime - activeTime,
                    Interruptions = Math.Max(intervals.Length - 1, 0),
                    ExpectedWorkTime = shouldBeAtWork ? TimeSpanSeconds.FromSeconds(expectedSeconds) : TimeSpanSeconds.Zero,
                    ShouldBeAtWork = shouldBeAtWork,
                    IsWeekend = rangeService.IsWeekend(date),
                    IsWorkFreeDay = rangeService.IsWorkFreeDay(date),
                    WorkFreeDay = rangeService.WorkFreeDays.GetValueOrDefault(date),
                    AdditionalWorkDay = rangeService.AdditionalWorkDays.GetValueOrDefault(date),
                    IsAfterFirstActivityTime = isAfterFirstActivityTime,
                    LeaveType = leave == null ? null : leaveTypes.GetValueOrDefault(leave.LeaveTypeId),
                    FirstDayOfWeek = firstDayOfWeek,
                    FirstActivityTime = firstActivity == null ? null : new WorkInterval(firstActivity.Value.First, firstActivity.Value.First),
                    WorkIntervalTime = work,
                    ExpectedWorkingTimeRules = requiredPresence is { Item1: { } start, Item2: { } end }
                        ? new WorkInterval(midnight.AddSeconds(start), midnight.AddSeconds(end))
                        : null,
                    UserNameAndColorPairs = userNames,
                };
            }).ToArray();
        });
    }

    /// <summary>
    /// The clock time of a time of the day that starts at the midnight given; the end of a day is 86400.
    /// </summary>
    private static TimeOnlySeconds ClockTime(DateTime time, DateTime midnight, bool isEnd)
    {
        // Seconds from the date's midnight, which a shifted day can run past. Values past 86400
        // wrap, so 90000 gives 3600. An end at exactly 86400 stays 86400, so a day ending at
        // midnight does not end at 0.
        var seconds = (int)(time - midnight).TotalSeconds;
        return new TimeOnlySeconds(seconds > 86400 || (seconds == 86400 && !isEnd) ? seconds - 86400 : seconds);
    }
}
