using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ExternalSources;

namespace Oblatix.CyveTor.Server.Reporting.Activities;

/// <summary>
/// The activities of a timeline in a span of local time: from the Reports database, or through the
/// reader registered for an external timeline's source. With a cache id, a repeated read within a
/// few minutes is answered from memory.
/// </summary>
public class LocalActivityReaderWithCaching(IActivityReportDatabase activityReportDatabase, TimelineSourceRegistry timelineSourceRegistry)
{
    /// <summary>
    /// At most 100 entries, each kept for 5 minutes.
    /// </summary>
    private readonly LruCache<string, ActivityReportActivity[]> _cache = new(100, TimeSpan.FromMinutes(5));

    public async Task<ActivityReportActivity[]> GetActivitiesAsync(Timeline timeline, DateTime from, DateTime to, string? cacheId, CancellationToken cancellationToken)
    {
        // The cache id is part of the key, so callers with different ids never share entries. The
        // round-trip time format keeps distinct spans apart.
        var key = $"{cacheId}|{timeline.TimelineKey}|{from:O}|{to:O}";
        // Without a cache id, the cache is neither read nor written.
        if (cacheId != null && _cache.TryGetValue(key, out var cached))
        {
            return cached;
        }

        // With no registered reader, the timeline is read from the Reports database.
        var reader = timelineSourceRegistry.GetReader(timeline);
        // External readers get the times with Unspecified kind.
        var activities = reader == null
            ? await activityReportDatabase.GetActivitiesAsync([timeline.PublishKey], from, to, cancellationToken).ConfigureAwait(false)
            : (await reader.GetActivitiesAsync(timeline, Unspecified(from), Unspecified(to), cancellationToken).ConfigureAwait(false))
                .Select(a => CreateActivity(timeline, a)).ToArray();
        if (cacheId != null)
        {
            // Only a read that completed is cached; a failed read leaves no entry.
            _cache[key] = activities;
        }

        return activities;
    }

    private static DateTime Unspecified(DateTime time) => DateTime.SpecifyKind(time, DateTimeKind.Unspecified);

    /// <summary>
    /// The times are taken as their clock time, and their offset is dropped.
    /// </summary>
    private static ActivityReportActivity CreateActivity(Timeline timeline, ExternalSourceActivity activity) => new()
    {
        PublishKey = timeline.PublishKey,
        OwnerId = timeline.OwnerId,
        StartTime = activity.ActivityStartTime.DateTime,
        EndTime = activity.ActivityEndTime.DateTime,
        Group = new ActivityReportGroup
        {
            ReportGroupType = ReportGroupType.External, Key = activity.Group.GroupId, Name = activity.Group.Name, Color = activity.Group.Color,
        },
        Name = activity.Title,
        Notes = activity.Description,
    };
}
