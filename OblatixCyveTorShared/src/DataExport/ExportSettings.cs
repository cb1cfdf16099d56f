namespace Oblatix.CyveTor.Shared.DataExport;

/// <summary>
/// How exported cells show dates; times of day follow the date as hours, minutes and seconds.
/// </summary>
public record ExportSettings(string DateFormat);
