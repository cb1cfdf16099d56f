using Oblatix.CyveTor.Server.Modules;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server;

public static class DataDirExtensions
{
    /// <summary>
    /// The data folder of this run, which holds the settings file.
    /// </summary>
    public static string DataDir(this IGlobalAppSettingsSnapshot settings) => Paths.DataFolder;
}
