/*
 * Reads and writes web source connections as raw global settings under a per-key path. Only the
 * serialized WebSourceSettings is stored, together with an enabled flag.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;

namespace CyveTor.Server.Plugins.WebSource.Settings;

public static class SettingsExtensions
{
    private static readonly string WebSourceConnectionPrefixKey =
        "plugins/webSources/";
    
    public static WebSourceConnection? GetWebSourceConnection(
        this IReadOnlyDictionary<string, IDynamicSettingsSource> settings, string key)
    {
        // The path is the prefix plus the key, so key "abc" reads plugins/webSources/abc.
        var value = settings.GetRawValue(WebSourceConnectionPrefixKey + key, "value");
        if (value == null)
        {
            return null;
        }

        try
        {
            // The key serves as both the id and the timeline key, and the name is fixed, because
            // only the settings are stored.
            return new WebSourceConnection(
                key,
                "Web source",
                key,
                value.ToJson<WebSourceSettings>());
        }
        catch
        {
            // A value that fails to deserialize counts as no connection.
            return null;
        }
    }
    
    public static void DeleteWebSourceConnection(
        this IGlobalAppSettingsUpdater updater, string key)
    {
        // Disables the entry and blanks its value rather than removing it.
        updater.UpdateRawValue(WebSourceConnectionPrefixKey + key, "enabled", false);
        updater.UpdateRawValue(WebSourceConnectionPrefixKey + key, "value", "");
    }
    
    public static void SaveWebSourceConnection(
        this IGlobalAppSettingsUpdater updater, string key, WebSourceConnection activeConnection)
    {
        updater.UpdateRawValue(WebSourceConnectionPrefixKey + key, "enabled", true);
        updater.UpdateRawValue(WebSourceConnectionPrefixKey + key, "value",
            activeConnection.Settings.ToJson());
    }
}
