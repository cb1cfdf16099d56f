using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.WebUtilities;

namespace Stubs;

/// <summary>
/// Stands in for Microsoft sign-in (login.microsoftonline.com: authorize, token with the PKCE check
/// and refresh) and Microsoft Graph (graph.microsoft.com: the calendar view in pages, the mailbox
/// time zone) for the Office 365 calendar plug-in. The authorize page signs the one stand-in user in
/// at once. POST /stub/office365/events adds an event; PUT /stub/office365/timezone
/// sets the mailbox time zone.
/// </summary>
public static class Office365
{
    public record Event(string? Id, string Subject, DateTimeOffset Start, DateTimeOffset End, string? Location, string[]? Categories, bool IsAllDay);

    public record TimeZoneSetting(string Value);

    private const int PageSize = 10;
    private static readonly object Lock = new();
    private static readonly Dictionary<string, (string ClientId, string RedirectUri, string Challenge)> Codes = new();
    private static readonly Dictionary<string, string> RefreshTokens = new();
    private static readonly Dictionary<string, DateTime> AccessTokens = new();
    private static readonly List<Event> Events = new();
    private static string _timeZone = "UTC";

    public static void Map(WebApplication app)
    {
        app.MapGet("/common/oauth2/v2.0/authorize", (HttpRequest request) =>
        {
            var q = request.Query;
            // A request without a code_challenge is refused here. Microsoft sign-in accepts one
            // from a web app that authenticates with a client secret.
            if (q["response_type"] != "code" || q["code_challenge_method"] != "S256" || string.IsNullOrEmpty(q["code_challenge"])
                || string.IsNullOrEmpty(q["client_id"]) || string.IsNullOrEmpty(q["redirect_uri"]))
            {
                return Results.BadRequest(new { error = "invalid_request" });
            }

            var code = NewToken();
            lock (Lock)
            {
                Codes[code] = (q["client_id"]!, q["redirect_uri"]!, q["code_challenge"]!);
            }

            return Results.Redirect(QueryHelpers.AddQueryString(q["redirect_uri"]!, new Dictionary<string, string?> { ["code"] = code, ["state"] = q["state"] }));
        });

        app.MapPost("/common/oauth2/v2.0/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            string clientId = form["client_id"]!;
            lock (Lock)
            {
                if (form["grant_type"] == "authorization_code")
                {
                    if (!Codes.Remove(form["code"]!, out var issued) || issued.ClientId != clientId || issued.RedirectUri != form["redirect_uri"]
                        || Challenge(form["code_verifier"]!) != issued.Challenge)
                    {
                        return InvalidGrant();
                    }
                }
                else if (form["grant_type"] != "refresh_token" || !RefreshTokens.TryGetValue(form["refresh_token"]!, out var owner) || owner != clientId)
                {
                    return InvalidGrant();
                }

                var (accessToken, refreshToken) = (NewToken(), NewToken());
                AccessTokens[accessToken] = DateTime.UtcNow.AddHours(1);
                RefreshTokens[refreshToken] = clientId;
                return Results.Json(new Dictionary<string, object>
                {
                    ["token_type"] = "Bearer", ["scope"] = form["scope"].ToString(), ["expires_in"] = 3600,
                    ["access_token"] = accessToken, ["refresh_token"] = refreshToken,
                });
            }
        });

        app.MapGet("/v1.0/me/calendarview", (HttpRequest request, DateTimeOffset startdatetime, DateTimeOffset enddatetime) =>
        {
            if (!Authorized(request))
            {
                return Results.Unauthorized();
            }

            var (from, to) = (startdatetime, enddatetime);
            var skip = int.TryParse(request.Query["$skip"], out var s) ? s : 0;
            Event[] page;
            bool more;
            lock (Lock)
            {
                var inWindow = Events.Where(e => e.End > from && e.Start < to).OrderBy(e => e.Start).ToArray();
                page = inWindow.Skip(skip).Take(PageSize).ToArray();
                more = inWindow.Length > skip + PageSize;
            }

            var next = more ? QueryHelpers.AddQueryString($"{request.Scheme}://{request.Host}{request.Path}",
                new Dictionary<string, string?>
                {
                    ["startdatetime"] = request.Query["startdatetime"], ["enddatetime"] = request.Query["enddatetime"], ["$skip"] = (skip + PageSize).ToString(),
                }) : null;
            return Results.Json(new Dictionary<string, object?>
            {
                ["@odata.nextLink"] = next,
                ["value"] = page.Select(e => new
                {
                    id = e.Id, subject = e.Subject, categories = e.Categories ?? [], isAllDay = e.IsAllDay,
                    start = new { dateTime = e.Start.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffffff"), timeZone = "UTC" },
                    end = new { dateTime = e.End.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffffff"), timeZone = "UTC" },
                    location = new { displayName = e.Location ?? "" },
                }),
            });
        });

        app.MapGet("/v1.0/me/mailboxSettings/timezone", (HttpRequest request) =>
            Authorized(request) ? Results.Json(new { value = _timeZone }) : Results.Unauthorized());

        app.MapPost("/stub/office365/events", (Event added) =>
        {
            lock (Lock)
            {
                var held = added with { Id = NewToken() };
                Events.Add(held);
                return Results.Ok(held);
            }
        });

        app.MapPut("/stub/office365/timezone", (TimeZoneSetting setting) =>
        {
            _timeZone = setting.Value;
            return Results.Ok(setting);
        });
    }

    private static bool Authorized(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        lock (Lock)
        {
            return header.StartsWith("Bearer ") && AccessTokens.TryGetValue(header[7..], out var expiry) && expiry > DateTime.UtcNow;
        }
    }

    private static IResult InvalidGrant() => Results.Json(new { error = "invalid_grant" }, statusCode: 400);

    private static string NewToken() => WebEncoders.Base64UrlEncode(RandomNumberGenerator.GetBytes(24));

    private static string Challenge(string verifier) => WebEncoders.Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
}
