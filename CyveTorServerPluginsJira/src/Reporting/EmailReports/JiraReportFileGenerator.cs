/*
 * Writes a batch of sync report items into a temporary XLSX spreadsheet and returns its path, or
 * null when there are no items. All rows are built in memory first: a translated header row, then
 * one row per item. The file is named with a random GUID in the temp directory and is opened
 * through the file export service with the global export settings. It is then written and closed.
 * On failure it is deleted and the exception rethrown; on success the caller owns the file.
 */
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.DataExport;
using Oblatix.CyveTor.Server.TranslationServices;
using CyveTor.Server.Plugins.Jira.Settings;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared.DataExport.File;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.Jira.Reporting.EmailReports;

public class JiraReportFileGenerator(
    TempFileHandler tempFileHandler,
    FileDataExportService fileDataExportService,
    GlobalAppSettings globalAppSettings)
{
    public async Task<string?> CreateTempReportFile(
        JiraSyncReportItem[] syncReportItems,
        Translation translation,
        CancellationToken cancellationToken)
    {
        if (syncReportItems.IsNullOrEmpty())
            return null;

        var reportRows = GenerateReportRows(syncReportItems, translation);
        // The directory has to exist before the exporter can create a file in it.
        tempFileHandler.EnsureTempDirectoryExists();

        var fileName = tempFileHandler.GetFullPath($"{Guid.NewGuid()}.xlsx");
        var exporter = await fileDataExportService
            .OpenAsync(fileName, ExportType.XLSX, globalAppSettings.GetSnapshot().GetExportSettings(), cancellationToken)
            .ConfigureAwait(false);

        try
        {
            // Headers are turned off because GenerateReportRows already puts the translated header
            // row first.
            await exporter.WriteAllLinesAsync(reportRows, includeHeaders: false, cancellationToken).ConfigureAwait(false);
            // The file is closed before its path is returned, so it is complete when the caller
            // attaches it.
            await exporter.CloseAsync(cancellationToken).ConfigureAwait(false);
            return fileName;
        }
        catch
        {
            // The caller never gets the path of a file that failed, so it is deleted here.
            File.Delete(fileName);
            throw;
        }
        finally
        {
            // Disposal runs after both success and failure, once the file has either been closed
            // or deleted.
            exporter?.Dispose();
        }
    }

    /// <summary>
    /// Each row has seven cells in the same column order as the header row.
    /// </summary>
    private object[][] GenerateReportRows(JiraSyncReportItem[] syncReportItems, Translation translation)
    {
        var rows = new List<object[]>();
        
        // Header row
        rows.Add(new object[]
        {
            translation?.Mapper.GetValueOrDefault("jira.syncUtcTime") ?? "Sync Utc time",
            translation?.Mapper.GetValueOrDefault("jira.cyveTorUser") ?? "CyveTor user",
            translation?.Mapper.GetValueOrDefault("jira.tagDate") ?? "Tag date",
            translation?.Mapper.GetValueOrDefault("jira.issueKey") ?? "Issue Key",
            translation?.Mapper.GetValueOrDefault("jira.oldDuration") ?? "Old duration (in minutes)",
            translation?.Mapper.GetValueOrDefault("jira.newDuration") ?? "New duration (in minutes)",
            translation?.Mapper.GetValueOrDefault("jira.error") ?? "Error"
        });

        rows.AddRange(syncReportItems.Select(syncItem =>
        {
            // A null IssueKey becomes an empty cell rather than a null.
            var row = new List<object>
            {
                syncItem.SyncUtcTime,
                syncItem.CyveTorUser.Username,
                syncItem.Date,
                syncItem.IssueKey ?? ""
            };

            // Missing durations or exception text become empty strings, so every data row keeps
            // seven cells aligned with the header. For example, a new tag with no old duration
            // leaves the "Old duration" cell blank.
            row.Add(syncItem.OldDuration?.ToString() ?? "");
            row.Add(syncItem.NewDuration?.ToString() ?? "");
            row.Add(syncItem.Exception ?? "");

            return row;
        }).Select(row => row.ToArray()));

        return rows.ToArray();
    }
}
