using ClosedXML.Excel;

namespace Oblatix.CyveTor.Shared.DataExport.File;

/// <summary>
/// Writes rows of cells into a file of the export type.
/// </summary>
public class FileDataExportService
{
    /// <summary>
    /// Only XLSX is supported. Any other type throws from the call itself, not from the returned
    /// task.
    /// </summary>
    public Task<FileDataExporter> OpenAsync(string path, ExportType exportType, ExportSettings settings, CancellationToken cancellationToken) =>
        exportType switch
        {
            ExportType.XLSX => Task.FromResult(new FileDataExporter(path, settings)),
            _ => throw new NotSupportedException($"Export type {exportType} is not supported."),
        };
}

/// <summary>
/// One xlsx sheet, saved to its path by <see cref="CloseAsync" />.
/// </summary>
public sealed class FileDataExporter(string path, ExportSettings settings) : IDisposable
{
    private readonly XLWorkbook _workbook = new();
    /// <summary>
    /// This is the first sheet, created as "Export" on first use.
    /// </summary>
    private IXLWorksheet Sheet => _workbook.Worksheets.FirstOrDefault() ?? _workbook.AddWorksheet("Export");

    /// <summary>
    /// With <paramref name="includeHeaders" /> the first row is shown as the header.
    /// </summary>
    public Task WriteAllLinesAsync(object[][] rows, bool includeHeaders, CancellationToken cancellationToken)
    {
        var sheet = Sheet;
        // Rows are appended. With 3 rows used, this write starts at row 4, and an empty sheet
        // starts at row 1.
        var first = sheet.LastRowUsed()?.RowNumber() ?? 0;
        for (var r = 0; r < rows.Length; r++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            for (var c = 0; c < rows[r].Length; c++)
            {
                var cell = sheet.Cell(first + r + 1, c + 1);
                switch (rows[r][c])
                {
                    case DateTime dateTime:
                        // A DateTime keeps its time of day, while a DateOnly is written as
                        // midnight with the date format alone.
                        cell.SetValue(dateTime).Style.NumberFormat.Format = settings.DateFormat + " hh:mm:ss";
                        break;
                    case DateOnly date:
                        cell.SetValue(date.ToDateTime(TimeOnly.MinValue)).Style.NumberFormat.Format = settings.DateFormat;
                        break;
                    case var value:
                        cell.SetValue(XLCellValue.FromObject(value));
                        break;
                }
            }
        }

        if (includeHeaders && rows.Length > 0)
        {
            // This is the first row of this write, not of the sheet.
            sheet.Row(first + 1).Style.Font.Bold = true;
        }

        return Task.CompletedTask;
    }

    public Task CloseAsync(CancellationToken cancellationToken)
    {
        // Nothing is written to disk before this call.
        _workbook.SaveAs(path);
        return Task.CompletedTask;
    }

    public void Dispose() => _workbook.Dispose();
}
