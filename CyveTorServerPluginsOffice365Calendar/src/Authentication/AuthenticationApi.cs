/*
 * Exchanges either an authorization code or a refresh token for new tokens at the Microsoft
 * identity platform v2.0 token endpoint. Each public method fills in its own grant's arguments,
 * leaves the others null and delegates to the private method. That method builds the form body,
 * posts it and deserializes the JSON reply into AuthenticationTokens. A non-success status is
 * raised as HttpRequestException carrying the response body and status code.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Server.Plugins.Office365Calendar.Settings;

namespace CyveTor.Server.Plugins.Office365Calendar.Authentication
{
    public class AuthenticationApi
    {
        private readonly IHttpClientFactory _httpClientFactory;

        public AuthenticationApi(IHttpClientFactory httpClientFactory)
        {
            _httpClientFactory = httpClientFactory;
        }

        public async Task<AuthenticationTokens> GetAuthenticationTokensFromAuthorizationCodeAsync(string clientId, string clientSecret, string redirectUrl, string authorizationCode, string codeVerifier, CancellationToken cancellationToken = default)
        {
            // The code verifier must be the one whose challenge was sent in the authorize request,
            // or the endpoint rejects the exchange.
            return await GetAuthenticationTokensAsync(clientId, clientSecret, redirectUrl, authorizationCode, codeVerifier, null, cancellationToken).ConfigureAwait(false);
        }

        public async Task<AuthenticationTokens> GetAuthenticationTokensFromRefreshAsync(string clientId, string clientSecret, string refreshToken, CancellationToken cancellationToken = default)
        {
            return await GetAuthenticationTokensAsync(clientId, clientSecret, null, null, null, refreshToken, cancellationToken).ConfigureAwait(false);
        }

        private async Task<AuthenticationTokens> GetAuthenticationTokensAsync(string clientId, string clientSecret, 
            string redirectUrl, string authorizationCode, string codeVerifier, string refreshToken,
            CancellationToken cancellationToken = default)
        {
            // Client credentials and scopes go into every request, whatever the grant type.
            var formData = new Dictionary<string, string>()
            {
                {"client_id", clientId},
                {"client_secret", clientSecret},
                {"scope", SettingsService.Scopes},
            };
            
            // Exactly one of refreshToken and authorizationCode must be set. The code branch adds
            // the redirect URI and the PKCE verifier, the refresh branch adds only the refresh
            // token, and any other combination, including both being set, throws.
            if (refreshToken == null && authorizationCode != null)
            {
                formData.Add("redirect_uri", redirectUrl);
                formData.Add("code", authorizationCode);
                formData.Add("code_verifier", codeVerifier);
                formData.Add("grant_type", "authorization_code");
            }
            else if (refreshToken != null && authorizationCode == null)
            {
                formData.Add("refresh_token", refreshToken);
                formData.Add("grant_type", "refresh_token");
            }
            else
            {
                throw new InvalidOperationException("office 365 refreshToken and authorizationCode are null");
            }
            
            // FormUrlEncodedContent sends the pairs as application/x-www-form-urlencoded, the body
            // format the token endpoint expects.
            var formContent = new FormUrlEncodedContent(formData);

            using (var httpClient = _httpClientFactory.CreateClient())
            {
                var response =  await httpClient.PostAsync("https://login.microsoftonline.com/common/oauth2/v2.0/token", formContent, cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                    throw new HttpRequestException(responseContent, null, response.StatusCode);
                }
                
                return await response.Content.ReadFromJsonAsync<AuthenticationTokens>(cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
