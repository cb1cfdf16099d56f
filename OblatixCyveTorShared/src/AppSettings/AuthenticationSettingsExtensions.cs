namespace Oblatix.CyveTor.Shared.AppSettings;

public static class AuthenticationSettingsExtensions
{
    /// <summary>
    /// The settings file, where the setup wizard stores the type; the host sets it.
    /// </summary>
    public static SettingsFileUpdater? SettingsFile { private get; set; }

    /// <summary>
    /// web.authentication.type of the settings file where the host set one, else of the settings given:
    /// "CyveTor" (server users with passwords), "Windows" or "OpenIdConnect"; by default Windows on Windows
    /// and CyveTor elsewhere.
    /// </summary>
    public static string AuthenticationType(this IGlobalAppSettingsSnapshot settings) =>
        (SettingsFile?.GetSnapshot() ?? settings).Get<string>("web.authentication.type") ?? (OperatingSystem.IsWindows() ? "Windows" : "CyveTor");

    public static string GetAuthenticationTypeOrDefault(this IGlobalAppSettingsSnapshot settings) => settings.AuthenticationType();

    public static bool IsWindowsAuthentication(this IGlobalAppSettingsSnapshot settings) => settings.AuthenticationType() == "Windows";
}
