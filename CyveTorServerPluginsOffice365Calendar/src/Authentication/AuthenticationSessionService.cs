/*
 * Runs the browser side of an OAuth authorization-code sign-in with PKCE. StartSession stores the
 * session, with a freshly generated code verifier, in a one-hour cache under a new key. It returns
 * the authorize URL, whose state parameter is that key and whose code_challenge is derived from
 * the verifier. HandleCallbackAsync later takes the state and code from the redirect, consumes the
 * stored session and redeems the code with its verifier through AuthenticationApi. StartSession
 * must run during an HTTP request, because the key is built from the current request path.
 */
#nullable disable

using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Shared;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using CyveTor.Server.Plugins.Office365Calendar.Settings;

namespace CyveTor.Server.Plugins.Office365Calendar.Authentication
{
    public class AuthenticationSessionService
    {
        private readonly AuthenticationApi _authenticationApi;
        private readonly ILogger<AuthenticationSessionService> _logger;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ConnectionUrls _connectionUrls;
        /// <summary>
        /// Sessions are keyed by the state value, and each entry is removed on its first callback.
        /// </summary>
        private readonly LruCache<string, AuthenticationSession> _sessions;

        public AuthenticationSessionService(AuthenticationApi authenticationApi, ILogger<AuthenticationSessionService> logger, IHttpContextAccessor httpContextAccessor, ConnectionUrls connectionUrls)
        {
            var maxSessionLifetime = TimeSpan.FromHours(1);
            _sessions = new LruCache<string, AuthenticationSession>( 
                capacity: null, 
                maxLifetime: maxSessionLifetime 
            );
            
            _authenticationApi = authenticationApi;
            _logger = logger;
            _httpContextAccessor = httpContextAccessor;
            _connectionUrls = connectionUrls;
        }

        public string StartSession(AuthenticationSession session)
        {
            var sessionKey = GetSessionKey();
            var codeVerifier = CreateCodeVerifier();
            
            // The stored copy carries the verifier, while only its hash leaves the server in the
            // URL. The token exchange later proves possession by sending the verifier itself.
            _sessions.Add(sessionKey, session with { CodeVerifier = codeVerifier });

            var codeChallenge = CreateCodeChallenge(codeVerifier);
            
            return "https://login.microsoftonline.com/common/oauth2/v2.0/authorize?" +
                "client_id=" + session.Configuration.ClientId + 
                "&response_type=code" + 
                "&redirect_uri=" + Uri.EscapeDataString(session.Configuration.RedirectUri) + 
                "&response_mode=query" +
                "&scope=" + Uri.EscapeDataString(SettingsService.Scopes) + 
                "&state=" + Uri.EscapeDataString(sessionKey) +
                "&code_challenge=" + codeChallenge +
                "&code_challenge_method=S256";
        }

        #nullable enable
        private string GetSessionKey()
        {
            if (_httpContextAccessor.HttpContext == null)
            {
                throw new InvalidOperationException("HttpContext not set");
            }
            
            var redirectUri = _httpContextAccessor.HttpContext.Request.PathBase.Add("/" + _connectionUrls.ApiAction("callback"));
            // The key joins the callback path and a new GUID with a comma, so every call yields a
            // distinct state even for the same callback path.
            return $"{redirectUri},{Guid.NewGuid()}";
        }
        
        public async Task<CallbackHandlerResult> HandleCallbackAsync(string state, string authorizationCode, CancellationToken cancellationToken)
        {
            if (_sessions.TryGetValue(state, out var session))
            {
                // Removing the session before the exchange makes each state usable once. A
                // replayed or unknown state falls through with session still null.
                _sessions.Remove(state);
            }
            
            try
            {
                if (session == null)
                {
                    return new CallbackHandlerResult(null, null, "Could not find session with state: " + state);
                }
                var tokens = await _authenticationApi.GetAuthenticationTokensFromAuthorizationCodeAsync(
                    session.Configuration.ClientId,
                    session.Configuration.ClientSecret,
                    session.Configuration.RedirectUri,
                    authorizationCode,
                    session.CodeVerifier,
                    cancellationToken);

                return new CallbackHandlerResult(session, tokens, null);
            }
            catch (Exception error)
            {
                _logger.LogError(error, $"Error handling callback from Office 365 calendar");
                // Failures are logged and returned as an error message rather than thrown, with
                // the session attached when it was found.
                return new CallbackHandlerResult(session, null, error.Message);
            }
        }

        // https://www.rfc-editor.org/rfc/rfc7636
        private string CreateCodeVerifier()
        {
            // The ABNF for "code_verifier" is as follows: ALPHA = %x41-5A / %x61-7A
            // DIGIT = %x30-39 / hyphen = "-" / period = "." / underscore = "_" / tilde = "~"
            const string permittedCharacters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz-._~";

            // GetInt32's upper bound is exclusive, so the verifier is 43 to 127 characters long.
            var randomLength = RandomNumberGenerator.GetInt32(43, 128); // Between 43 and 128
            var randomChars = new char[randomLength];
            for (int i = 0; i < randomLength; i++)
            {
                randomChars[i] = permittedCharacters[RandomNumberGenerator.GetInt32(0, permittedCharacters.Length)];
            }

            return new string(randomChars);
        }

        private string CreateCodeChallenge(string codeVerifier)
        {
            using var sha256 = SHA256.Create();
            var data = Encoding.ASCII.GetBytes(codeVerifier);
            var hash = sha256.ComputeHash(data);
            // This produces Base64url without padding. The 32-byte SHA-256 digest becomes 44
            // Base64 characters ending in one '=', which is stripped to leave 43, and '/' and '+'
            // become '_' and '-'.
            return Convert.ToBase64String(hash)
                .Replace("=", "")
                .Replace("/", "_")
                .Replace("+", "-");
        }
    }
}
