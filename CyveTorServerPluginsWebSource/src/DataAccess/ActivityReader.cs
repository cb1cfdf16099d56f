/*
 * Turns web source data for one timeline into timeline activities inside a local time window. Data
 * for the timeline and window comes from DataProvider, its groups are mapped by id, and a fallback
 * group named after the timeline is added. Each activity is then checked, filtered to the window
 * and clipped to it. It is attached to its own group, or to the fallback when it has no group id
 * or its id is unknown.
 */
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ExternalSources;
using System.Linq;
using ColorHelper = Oblatix.CyveTor.Shared.Helpers.ColorHelper;

namespace CyveTor.Server.Plugins.WebSource.DataAccess;
  
public class ActivityReader(DataProvider dataProvider): IExternalSourceActivityReader
{
    /// <summary>
    /// Black as an RGB string, used for groups that have no colour.
    /// </summary>
    private static readonly string DefaultColor = ColorHelper.ToRgbString(ColorHelper.RgbValuesToColor(0, 0, 0));
    public async Task<ExternalSourceActivity[]> GetActivitiesAsync(Timeline timeline, DateTime fromLocalTime, DateTime toLocalTime,
        CancellationToken cancellationToken)
    {
       
        var webSourceData = await dataProvider.GetWebSourceData(timeline.TimelineKey, fromLocalTime, toLocalTime, cancellationToken)
            .ConfigureAwait(false);
        if (webSourceData == null)
        {
            return Array.Empty<ExternalSourceActivity>();
        }

        var groups = new Dictionary<String, ExternalSourceGroup>();
        if (webSourceData.Groups != null)
        {
            // Keyed by the group id string, so two groups with the same id make ToDictionary
            // throw.
            groups = webSourceData.Groups.Select(group =>
                new ExternalSourceGroup(
                    group.GroupId.ToString(),
                    group.Name,
                    group.Color ?? DefaultColor
                )).ToDictionary(x => x.GroupId);
        }
        
    
        // Created on every call with a fresh GUID, so its id cannot clash with a source group.
        var customGroup = new ExternalSourceGroup(
            Guid.NewGuid().ToString(),
            timeline.Name,
            DefaultColor
        );
        groups.Add(customGroup.GroupId, customGroup);

        // ToArray runs the lazy iterator at once, while groups and customGroup are still in scope.
        return ReadActivities().ToArray();

        IEnumerable<ExternalSourceActivity> ReadActivities()
        {
            foreach (var activity in webSourceData.Activities)
            {
                // Skips activities whose start and end offsets differ, and those that are empty or
                // reversed.
                if (activity.StartTime.Offset != activity.EndTime.Offset ||
                    activity.StartTime >= activity.EndTime)
                {
                    continue;
                }

                // DateTime drops the offset and keeps the wall-clock value, which is then compared
                // as-is with the local window.
                var activityStartTime = activity.StartTime.DateTime;
                var activityEndTime = activity.EndTime.DateTime;
                if (activityStartTime >= toLocalTime || activityEndTime <= fromLocalTime)
                {
                    continue;
                }

                // Times are clipped to the window: with a window of 09:00 to 17:00, an activity
                // from 08:30 to 10:00 becomes 09:00 to 10:00.
                yield return new ExternalSourceActivity(
                    Guid.NewGuid().ToString(),
                    activity.GroupId != null && groups.TryGetValue(activity.GroupId, out var group) ? group : customGroup,
                    activity.Name ?? timeline.Name,
                    activityStartTime: fromLocalTime > activityStartTime ? fromLocalTime : activityStartTime,
                    activityEndTime: toLocalTime < activityEndTime ? toLocalTime : activityEndTime
                    );
            }
        }
    }
}
