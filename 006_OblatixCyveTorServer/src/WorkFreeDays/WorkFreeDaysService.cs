namespace Oblatix.CyveTor.Server.WorkFreeDays;

internal class WorkFreeDaysService
{
    /// <summary>
    /// Relative path with a Windows separator; it resolves against the process working directory.
    /// </summary>
    public string GetCacheFilePath()
    {
        return @"Settings\WorkFreeDays.json";
    }
}
