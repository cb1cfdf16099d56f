using CyveTor.Server.Plugins.WebSource.Settings;
using Oblatix.CyveTor.Shared.AppSettings;

namespace CyveTor.Server.Plugins.WebSource.DataAccess;

/// <summary>
/// The data of the web source connected to a timeline; null when no connection holds the timeline.
/// </summary>
public class DataProvider(GlobalAppSettings appSettings, DataAccessApi dataAccessApi)
{
    public async Task<WebSourceData?> GetWebSourceData(string timelineKey, DateTime fromLocalTime, DateTime toLocalTime, CancellationToken cancellationToken)
    {
        var connection = appSettings.GetSnapshot().GetWebSourceConnectionByTimelineKey(timelineKey);
        if (connection == null)
        {
            return null;
        }

        return await dataAccessApi.GetWebSourceData(connection.Settings.Url, fromLocalTime, toLocalTime, cancellationToken).ConfigureAwait(false);
    }
}
