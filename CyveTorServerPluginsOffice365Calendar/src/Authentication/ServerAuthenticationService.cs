using CyveTor.Server.Plugins.Office365Calendar.Settings;

namespace CyveTor.Server.Plugins.Office365Calendar.Authentication;

/// <summary>
/// Credentials of the server's connected account; a refresh token the sign-in rotates is stored.
/// </summary>
public class ServerAuthenticationService(SettingsService settingsService, AuthenticationService authenticationService)
{
    public async Task<Credentials> EnsureAuthenticatedAsync()
    {
        // Both a saved configuration and a connected account are required; without either, no
        // sign-in is attempted.
        var configuration = settingsService.GetConfiguration() ?? throw new InvalidOperationException("The Office 365 calendar is not configured.");
        var connection = settingsService.GetConnection() ?? throw new InvalidOperationException("No Office 365 account is connected.");
        var credentials = await authenticationService.EnsureAuthenticatedAsync(configuration, connection.RefreshToken).ConfigureAwait(false);
        // The token is saved only when sign-in returned a different one, so the stored connection
        // keeps the latest refresh token without a save on every call.
        if (credentials.RefreshToken != connection.RefreshToken)
        {
            // The with-copy keeps the timeline key and replaces only the refresh token.
            await settingsService.SaveConnectionAsync(connection with { RefreshToken = credentials.RefreshToken }).ConfigureAwait(false);
        }

        return credentials;
    }
}
