using CyveTor.Server.Plugins.Jira.Reporting.EmailReports;
using Oblatix.CyveTor.Shared.DocumentDb;

namespace CyveTor.Server.Plugins.Jira.Reporting.Database;

/// <summary>
/// The items of one sync run; SentUtcTime is set once they were mailed.
/// </summary>
public record JiraSyncReport(int Id, JiraSyncReportItem[] SyncReportItems, DateTime? SentUtcTime);

/// <summary>
/// The sync reports, one document each.
/// </summary>
public class JiraSyncReportDatabase(SqlCoreDocumentDatabase database)
    : DocumentStore<JiraSyncReport>(database, "JiraSyncReport", r => r.Id)
{
    public Task<JiraSyncReport[]> GetAllAsync(CancellationToken cancellationToken) => GetAsync(DocumentQuery.All, cancellationToken);

    /// <summary>
    /// A report with Id 0 is added under the next free id.
    /// </summary>
    public Task<JiraSyncReport> SaveAsync(JiraSyncReport report, CancellationToken cancellationToken) =>
        SaveAsync(report, id => report with { Id = id }, cancellationToken);
}
