namespace Oblatix.CyveTor.Shared.AppSettings;

public static class EnvironmentSettingsExtensions
{
    /// <summary>
    /// Values the settings add to the server's environment ("environment"); null when none.
    /// </summary>
    public static Dictionary<string, string?>? GetEnvironment(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<Dictionary<string, string?>>("environment");
}
