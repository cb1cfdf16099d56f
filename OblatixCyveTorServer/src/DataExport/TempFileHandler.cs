using Oblatix.CyveTor.Server.Modules;

namespace Oblatix.CyveTor.Server.DataExport;

/// <summary>
/// Files made for a moment, e.g. mail attachments, in "Temp" under the data folder; their maker
/// deletes them.
/// </summary>
public class TempFileHandler
{
    private static string TempDirectory => Path.Combine(Paths.DataFolder, "Temp");

    public void EnsureTempDirectoryExists() => Directory.CreateDirectory(TempDirectory);

    public string GetFullPath(string fileName) => Path.Combine(TempDirectory, fileName);
}
