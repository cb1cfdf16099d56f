using CyveTor.Server.Plugins.WebSource.Settings;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Timelines;

namespace CyveTor.Server.Plugins.WebSource.DataAccess;

/// <summary>
/// The data of the web source connected to a timeline, from its owner's settings; null when no
/// connection holds the timeline.
/// </summary>
public class DataProvider(GlobalAppSettings appSettings, ITimelineService timelineService, DataAccessApi dataAccessApi)
{
    public async Task<WebSourceData?> GetWebSourceData(string timelineKey, DateTime fromLocalTime, DateTime toLocalTime, CancellationToken cancellationToken)
    {
        var timeline = await timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
        var connection = timeline == null ? null : appSettings.GetSnapshot(timeline.OwnerId, false).GetWebSourceConnectionByTimelineKey(timelineKey);
        if (connection == null)
        {
            return null;
        }

        return await dataAccessApi.GetWebSourceData(connection.Settings.Url, fromLocalTime, toLocalTime, cancellationToken).ConfigureAwait(false);
    }
}
