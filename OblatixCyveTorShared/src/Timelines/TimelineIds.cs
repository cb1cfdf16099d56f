namespace Oblatix.CyveTor.Shared.Timelines;

public static class TimelineIdConverter
{
    /// <summary>
    /// The timeline key of a GUID: its 32 hex digits.
    /// </summary>
    public static string FromPack(string pack) => Guid.Parse(pack).ToString("N");

    public static string CreateNew() => FromPack(Guid.NewGuid().ToString());
}

public static class PluginEnvironmentId
{
    /// <summary>
    /// A plug-in's device environment, one per user.
    /// </summary>
    public static string Create(string deviceId, int? userId) => $"{deviceId}/{userId}";
}
