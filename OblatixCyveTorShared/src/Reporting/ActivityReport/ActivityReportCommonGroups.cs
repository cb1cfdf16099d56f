using Oblatix.CyveTor.Shared.Reporting.CommonQueries;

namespace Oblatix.CyveTor.Shared.Reporting.ActivityReport;

/// <summary>
/// A group as all timelines share it: its type and the hash of its key. Its id is taken from both.
/// </summary>
public record ActivityReportCommonKey(byte GroupType, string KeyHash)
{
    public ActivityReportCommonKey(ReportGroupType groupType, string key) : this((byte)groupType, ReportHelper.CreateKeyHash(key))
    {
    }

    public int CommonGroupId => (Convert.ToInt32(KeyHash[..6], 16) << 3) | GroupType;
}

public record ReportHour(DateTime StartDateTime, int HourOfDay);

/// <summary>
/// The seconds a timeline spent in the groups asked for within one hour.
/// </summary>
public record TimelineHourTotal(string TimelinePublishKey, ReportHour Hour, long TotalSeconds);

public record CommonGroupOperatingSystem(int CommonGroupId, string? OperatingSystem);

/// <summary>
/// The operating systems groups were seen on. The Reports database keeps no operating system with an
/// activity, so it knows none.
/// </summary>
public class EntityReportDatabase
{
    public IAsyncEnumerable<CommonGroupOperatingSystem> GetCommonGroupsOperatingSystemsAsync(int[] commonGroupIds, CancellationToken cancellationToken) =>
        AsyncEnumerable.Empty<CommonGroupOperatingSystem>();
}

public static class ActivityReportCommonGroupsExtensions
{
    extension(IActivityReportDatabase database)
    {
        public EntityReportDatabase EntityReportDatabase => new();

        public Task<Dictionary<ActivityReportCommonKey, int>> GetCommonGroupIdsAsync(IEnumerable<ActivityReportCommonKey> keys, CancellationToken cancellationToken) =>
            Task.FromResult(keys.Distinct().ToDictionary(k => k, k => k.CommonGroupId));

        /// <summary>
        /// The seconds per timeline and hour that the timelines spent in the groups of the type with the common ids,
        /// within the span of the query.
        /// </summary>
        public async Task<TimelineHourTotal[]> GetTotalSecondsByTimelineHourAsync(string[] publishKeys, int[] commonGroupIds, ReportGroupType groupType,
            HourQuery hourQuery, CancellationToken cancellationToken)
        {
            var activities = await database.GetActivitiesAsync(publishKeys, hourQuery.From, hourQuery.To, cancellationToken).ConfigureAwait(false);
            var seconds = new Dictionary<(string, DateTime), long>();
            foreach (var activity in activities.Where(a => a.Group?.ReportGroupType == groupType
                         && commonGroupIds.Contains(new ActivityReportCommonKey(groupType, a.Group.Key ?? a.Group.Name ?? "").CommonGroupId)))
            {
                var start = activity.StartTime < hourQuery.From ? hourQuery.From : activity.StartTime;
                var end = activity.EndTime > hourQuery.To ? hourQuery.To : activity.EndTime;
                for (var hour = start.Date.AddHours(start.Hour); hour < end; hour = hour.AddHours(1))
                {
                    var part = (long)((end < hour.AddHours(1) ? end : hour.AddHours(1)) - (start > hour ? start : hour)).TotalSeconds;
                    seconds[(activity.PublishKey, hour)] = seconds.GetValueOrDefault((activity.PublishKey, hour)) + part;
                }
            }

            return seconds.Select(s => new TimelineHourTotal(s.Key.Item1, new ReportHour(s.Key.Item2, s.Key.Item2.Hour), s.Value)).ToArray();
        }
    }
}
