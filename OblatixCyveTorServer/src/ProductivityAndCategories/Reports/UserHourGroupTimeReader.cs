/*
 * Streams per-user hourly time totals for each activity type that productivity assignments map to,
 * read from the activity report database. GetAsync loads the filtered timelines, their owners and
 * each owner's effective assignments, and resolves every distinct assignment key to a report group
 * id once. It then runs the local GetHourGroupTimesAsync per activity type, which reuses those
 * captured values and the hour query, queries totals per set of users sharing identical assignment
 * keys, and drops hours outside the query's days of week or hours of day. Results are yielded
 * lazily, one activity type after another.
 */
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings.Database;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.CommonQueries;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;
using System.Runtime.CompilerServices;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;

public class UserHourGroupTimeReader(
    ITimelineService timelineService,
    IUserDatabase userDatabase,
    IActivityReportDatabase activityReportDatabase,
    CommonReportingQueries commonReportingQueries,
    GlobalAppSettings appSettings,
    ProductivityAssignmentsReader productivityAssignmentsReader)
{
    public async IAsyncEnumerable<UserHourGroupTime<TActivityType>> GetAsync<TActivityType>(
        UserHourGroupTimeQuery query,
        Func<AssignmentValue, TActivityType?> getActivityType,
        TActivityType ignoreActivityType,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
            where TActivityType : struct
    {
        using var profiler = Profiler.Task(nameof(UserHourGroupTimeReader) + "." + nameof(GetAsync));

        // The same shift builds the hour query and later assigns each returned hour to a date, so
        // both agree on where a day starts.
        var dayStartShift = appSettings.GetSnapshot().GetDayStartShift();

        var hourQueryByTable = commonReportingQueries.GetHourQueryByTable(query.From.ToDate(), query.To.ToDate(), true, dayStartShift);

        // With no TimelineFilter the null-conditional call gives null, and GetValueOrDefault(true)
        // keeps every timeline.
        var timelines = (await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
            .Where(a => (query.TimelineFilter?.Invoke(a)).GetValueOrDefault(true))
            .ToArray();

        // ToDictionary throws on a repeated publish key, so each timeline's publish key must be
        // unique; this map turns database rows back into owner ids.
        var ownerIdByTimelinePublishKey = timelines.ToDictionary(a => a.PublishKey, a => a.OwnerId);

        var users = await userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(timelines.Select(a => a.OwnerId).Distinct().ToArray()), cancellationToken).ConfigureAwait(false);

        var productivityAssignments = await productivityAssignmentsReader.GetAsync(cancellationToken).ConfigureAwait(false);

        var assignmentsByUserId = AssignmentResolver.GetEffectiveAssignmentsByUserId(users, productivityAssignments.AllExcludingBrowsers);

        // Resolved once for all users and activity types, so the per-type loop needs no further
        // group id lookups.
        var groupIdByAssignmentKey = await GetGroupIdByAssignmentKeyAsync(assignmentsByUserId.Values.SelectMany(a => a.Keys).Distinct(), cancellationToken).ConfigureAwait(false);

        // For example, if assignment values map to X, Y, null and the ignored type, only X and Y
        // are processed.
        var activityTypes = assignmentsByUserId.Values.SelectMany(a => a.Values).Select(getActivityType).WhereNotNull().Distinct().Where(a => !a.Equals(ignoreActivityType)).ToArray();

        foreach (var activityType in activityTypes)
        {
            await foreach (var userHourGroupTime in GetHourGroupTimesAsync(activityType).ConfigureAwait(false))
            {
                yield return userHourGroupTime;
            }
        }

        async IAsyncEnumerable<UserHourGroupTime<TActivityType>> GetHourGroupTimesAsync(TActivityType activityType)
        {
            using var profiler = Profiler.Task("GetProductivityHoursAsync");

            // The set comparer groups users by equal key sets: if users A and B both have keys k1
            // and k2 for this type, they share one entry and one query per group type. Users with
            // no key for this type fall into an entry with an empty set, which yields nothing
            // because its group loop has no groups.
            var userIdsByAssignment = assignmentsByUserId
                .GroupBy(
                    a => a.Value.Where(x => activityType.Equals(getActivityType(x.Value))).DistinctBy(a => a.Key).Select(a => a.Key).ToHashSet(),
                    HashSet<AssignmentGroup>.CreateSetComparer())
                .ToDictionary(a => a.Key, a => a.Select(a => a.Key).ToHashSet());

            foreach (var (assignmentGroups, userIds) in userIdsByAssignment)
            {
                var publishKeys = timelines.Where(a => userIds.Contains(a.OwnerId)).Select(a => a.PublishKey).ToArray();

                // Keys are split by report group type because each database call takes a single
                // group type.
                foreach (var group in assignmentGroups.Distinct().GroupBy(a => a.GroupType.ToReportGroupType()))
                {
                    // Keys the database has no id for are skipped rather than failing the lookup.
                    var groupIds = group.Where(a => groupIdByAssignmentKey.ContainsKey(a)).Select(a => groupIdByAssignmentKey[a]).ToArray();

                    var timelineHours = await activityReportDatabase.GetTotalSecondsByTimelineHourAsync(publishKeys, groupIds, group.Key, hourQueryByTable, cancellationToken).ConfigureAwait(false);

                    foreach (var timelineHour in timelineHours)
                    {
                        // The date comes from the shifted hour start, so the day-of-week filter
                        // and the returned date follow the configured day start.
                        var date = ((DateTimeSeconds)timelineHour.Hour.StartDateTime).ShiftedStartDate(dayStartShift);

                        if (query.DaysOfWeek is not null && !query.DaysOfWeek.Contains(date.DayOfWeek))
                        {
                            continue;
                        }

                        var hourOfDay = new TimeOnlyHours(timelineHour.Hour.HourOfDay);

                        if (query.HoursOfDay is not null && !query.HoursOfDay.ContainsStartHour(hourOfDay))
                        {
                            continue;
                        }

                        yield return new UserHourGroupTime<TActivityType>(
                            ownerIdByTimelinePublishKey[timelineHour.TimelinePublishKey],
                            date,
                            hourOfDay,
                            activityType,
                            new TimeSpanSeconds(timelineHour.TotalSeconds));
                    }
                }
            }
        }
    }

    private async Task<Dictionary<AssignmentGroup, int>> GetGroupIdByAssignmentKeyAsync(IEnumerable<AssignmentGroup> assignmentGroupKeys, CancellationToken cancellationToken)
    {
        // Each key becomes the report group type as a byte plus a hash of the group key;
        // ToDictionary throws if two assignment keys produce the same common key.
        var commonKeyByAssignmentKey = assignmentGroupKeys.ToDictionary(a => new ActivityReportCommonKey((byte)a.GroupType.ToReportGroupType(), ReportHelper.CreateKeyHash(a.GroupKey)), a => a);

        var groupIdByCommonKey = await activityReportDatabase.GetCommonGroupIdsAsync(commonKeyByAssignmentKey.Keys, cancellationToken).ConfigureAwait(false);

        // Keys the database returns no id for are left out, which is why callers check ContainsKey
        // first.
        return groupIdByCommonKey.ToDictionary(a => commonKeyByAssignmentKey[a.Key], a => a.Value);
    }
}
