using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DataExport;

namespace Oblatix.CyveTor.Server.DataExport;

public static class ExportSettingsExtensions
{
    /// <summary>
    /// Dates are exported in the export date format, else the display date format.
    /// </summary>
    public static ExportSettings GetExportSettings(this IGlobalAppSettingsSnapshot snapshot) =>
        new(snapshot.GetExportDateTimeFormat() ?? snapshot.GetDisplayDateFormat());
}
