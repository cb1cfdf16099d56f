using CyveTor.Server.Plugins.Jira.Reporting.Database;

namespace CyveTor.Server.Plugins.Jira.Reporting;

public class SyncReportService(JiraSyncReportDatabase database)
{
    /// <summary>
    /// The reports not mailed yet.
    /// </summary>
    public async Task<JiraSyncReport[]> GetNewSyncReports(CancellationToken cancellationToken) =>
        (await database.GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(r => r.SentUtcTime == null).ToArray();
}
