/*
 * Caches access tokens per refresh token so callers can skip a round trip to the token endpoint.
 * Add stores a token with its UTC expiry, and TryGetValidToken hands it back only while more than
 * five minutes remain, evicting it otherwise.
 */
#nullable disable
using System;
using System.Collections.Generic;
using Oblatix.CyveTor.Shared;

namespace CyveTor.Server.Plugins.Office365Calendar.Authentication
{
    public class AccessTokenCache
    {
        /// <summary>
        /// Keyed by refresh token; the value pairs the access token with its absolute UTC expiry
        /// time.
        /// </summary>
        private readonly LruCache<string, (string AccessToken, DateTime ExpirationUtcTime)> _tokens;

        public AccessTokenCache()
        {
            var maxLifetime = TimeSpan.FromHours(1); // In case expiration time is ignored
            _tokens = new LruCache<string, (string AccessToken, DateTime ExpirationUtcTime)>(
                capacity: null, 
                maxLifetime: maxLifetime 
            );
        }

        public void Add(string refreshToken, string accessToken, DateTime expirationUtcTime)
        {
            _tokens[refreshToken] = (accessToken, expirationUtcTime);
        }

        #nullable enable
        /**
         * Settings a margin avoids
         * a) A request timing out. HttpClient's default timeout is 100 secs
         * b) A request being rejected due to expired token
         */
        public bool TryGetValidToken(string refreshToken, out string? token)
        {
            if (_tokens.TryGetValue(refreshToken, out var pair))
            {
                var timeMargin = TimeSpan.FromMinutes(5);
                
                // Example: a token expiring at 12:04 and checked at 12:00 is compared against
                // 12:05, so it is dropped and false is returned.
                if (pair.ExpirationUtcTime < DateTime.UtcNow.Add(timeMargin))
                {
                    _tokens.Remove(refreshToken);
                    token = null;
                    return false;
                }

                token = pair.AccessToken;
                return true;
            }

            token = null;
            return false;
        }
    }
}
