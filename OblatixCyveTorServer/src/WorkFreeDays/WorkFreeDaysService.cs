using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.WorkFreeDays;

public class WorkFreeDaysService
{
    /// <summary>
    /// Relative path with a Windows separator; it resolves against the process working directory.
    /// </summary>
    public string GetCacheFilePath()
    {
        return @"Settings\WorkFreeDays.json";
    }

    /// <summary>
    /// The work-free days kept in the cache file; none when there is no such file.
    /// </summary>
    public WorkDayWithName[] ReadCachedWorkFreeDays()
    {
        var path = GetCacheFilePath();
        return File.Exists(path) ? File.ReadAllText(path).ToJson<WorkDayWithName[]>() ?? [] : [];
    }
}
