using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Security;

/// <summary>
/// HTTP Basic sign-in of CyveTor users: username with password, or with a device's access token (the token it
/// gave, or the stored one that the deployment file carries).
/// Archived users, and locked ones (they have no password), cannot sign in. The user's context is
/// kept on the request for <see cref="UseUserContext" />.
/// </summary>
public class BasicAuthenticationHandler(
    IOptionsMonitor<AuthenticationSchemeOptions> options,
    ILoggerFactory logger,
    UrlEncoder encoder,
    IUserDatabase userDatabase,
    PasswordHasher passwordHasher,
    UserContextFactory userContextFactory)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string SchemeName = "Basic";

    /// <summary>
    /// The claim that tells a device signed in with its access token.
    /// </summary>
    public const string DeviceTokenClaim = "cyvetor:deviceToken";

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        if (!AuthenticationHeaderValue.TryParse(Request.Headers.Authorization, out var header) || header.Scheme != SchemeName || header.Parameter == null)
        {
            return AuthenticateResult.NoResult();
        }

        string username, secret;
        try
        {
            (username, secret) = Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter)).Split(':', 2) switch
            {
                [var u, var s] => (u, s),
                _ => throw new FormatException(),
            };
        }
        catch (FormatException)
        {
            return AuthenticateResult.Fail("Malformed credentials");
        }

        var query = UserDatabaseQuery.All.WithUserTypeAndKey(CyveTorUser.Type, username.ToLower()) with { IncludeArchived = false };
        var user = (await userDatabase.GetAsync(query, Context.RequestAborted).ConfigureAwait(false)).SingleOrDefault();
        var byPassword = user?.Password != null && passwordHasher.VerifyPassword(user.Password, secret);
        if (user == null || !byPassword && (user.Token == null || user.Token != secret && CyveTorSecret.Create(user.Token) != secret))
        {
            return AuthenticateResult.Fail("Wrong username or password");
        }

        Context.Items[typeof(UserContext)] = await userContextFactory.CreateAsync(user, Context.RequestAborted).ConfigureAwait(false);
        var claims = new List<Claim> { new(ClaimTypes.NameIdentifier, user.UserId.ToString()), new(ClaimTypes.Name, user.Username) };
        if (!byPassword)
        {
            claims.Add(new Claim(DeviceTokenClaim, "true"));
        }

        return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(new ClaimsIdentity(claims, SchemeName)), SchemeName));
    }

    protected override Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        Response.Headers.WWWAuthenticate = "Basic realm=\"CyveTor\"";
        return base.HandleChallengeAsync(properties);
    }

    /// <summary>
    /// Makes the signed-in user's context the ambient one for the rest of the request.
    /// </summary>
    public static async Task UseUserContext(HttpContext context, RequestDelegate next)
    {
        UserContext.Current = context.Items[typeof(UserContext)] as UserContext;
        await next(context).ConfigureAwait(false);
    }
}
