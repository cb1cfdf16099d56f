/*
 * Maps the token endpoint's JSON reply: the access token, its lifetime in seconds, and a refresh
 * token.
 */
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Office365Calendar.Authentication
{
    public record AuthenticationTokens(
        [property: JsonPropertyName("access_token")]
        string AccessToken,
        [property: JsonPropertyName("expires_in")]
        int ExpiresIn, // Number of seconds
        [property: JsonPropertyName("refresh_token")]
        string RefreshToken);
}
