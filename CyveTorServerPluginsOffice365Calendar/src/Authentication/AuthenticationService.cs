/*
 * Returns usable credentials for a refresh token. It serves a cached access token while one is
 * still valid, and otherwise redeems the refresh token through AuthenticationApi and caches the
 * result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Server.Plugins.Office365Calendar.Settings;

namespace CyveTor.Server.Plugins.Office365Calendar.Authentication
{
    public class AuthenticationService
    {
        private readonly AuthenticationApi _authenticationApi;
        private readonly AccessTokenCache _accessTokenCache;

        public AuthenticationService(AuthenticationApi authenticationApi, AccessTokenCache accessTokenCache)
        {
            _authenticationApi = authenticationApi;
            _accessTokenCache = accessTokenCache;
        }

        public async Task<Credentials> EnsureAuthenticatedAsync(Configuration configuration, string refreshToken)
        {
            if (refreshToken == null)
            {
                throw new ArgumentNullException(nameof(refreshToken));
            }

            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }
            
            // On a miss the new tokens are cached under the refresh token returned by the
            // endpoint, not the one passed in. A later call therefore hits the cache only when it
            // is given that returned refresh token, which the Credentials result carries.
            if (!_accessTokenCache.TryGetValidToken(refreshToken, out var accessToken))
            {
                var authenticationResult = await _authenticationApi.GetAuthenticationTokensFromRefreshAsync(configuration.ClientId, configuration.ClientSecret, refreshToken, CancellationToken.None).ConfigureAwait(false);
                // Expiry is counted from now using expires_in seconds; for example, 3600 gives a
                // UTC time one hour ahead.
                _accessTokenCache.Add(
                    authenticationResult.RefreshToken, 
                    authenticationResult.AccessToken, 
                    DateTime.UtcNow.AddSeconds(authenticationResult.ExpiresIn)
                );
                return new Credentials(authenticationResult.AccessToken, authenticationResult.RefreshToken);
            }
            
            return new Credentials(accessToken, refreshToken);
        }
    }
}
