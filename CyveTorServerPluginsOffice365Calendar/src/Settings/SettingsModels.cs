using CyveTor.Server.Plugins.Office365Calendar.Authentication;

namespace CyveTor.Server.Plugins.Office365Calendar.Settings;

/// <summary>
/// The app registration the administrator enters; RedirectUri is the server's callback.
/// </summary>
public record Configuration(string ClientId, string ClientSecret, string RedirectUri);

public record Credentials(string AccessToken, string RefreshToken);

public record CallbackHandlerResult(AuthenticationSession? Session, AuthenticationTokens? Tokens, string? Error);

/// <summary>
/// The signed-in account: its latest refresh token and the timeline that shows its calendar.
/// </summary>
public record Office365Connection(string RefreshToken, string TimelineKey);
