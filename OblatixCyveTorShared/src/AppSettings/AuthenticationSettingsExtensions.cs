namespace Oblatix.CyveTor.Shared.AppSettings;

public static class AuthenticationSettingsExtensions
{
    /// <summary>
    /// web.authentication.type: "CyveTor" (server users with passwords), "Windows" or "OpenIdConnect";
    /// by default Windows on Windows and CyveTor elsewhere.
    /// </summary>
    public static string AuthenticationType(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<string>("web.authentication.type") ?? (OperatingSystem.IsWindows() ? "Windows" : "CyveTor");

    public static string GetAuthenticationTypeOrDefault(this IGlobalAppSettingsSnapshot settings) => settings.AuthenticationType();

    public static bool IsWindowsAuthentication(this IGlobalAppSettingsSnapshot settings) => settings.AuthenticationType() == "Windows";
}
