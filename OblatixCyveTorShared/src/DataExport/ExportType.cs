namespace Oblatix.CyveTor.Shared.DataExport;

/// <summary>
/// The file type of an export.
/// </summary>
public enum ExportType
{
    CSV,
    XLSX,
}
