using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Stubs;

/// <summary>
/// Stands in for the WebCat categorisation service. GET /webcat/categories answers its category
/// list with an ETag computed from it; POST /webcat/groups with [{"name","type","operatingSystem",
/// "processName"}] answers each group as sent with the category whose words its name or process
/// contains, or "Other".
/// </summary>
public static class WebCat
{
    public record Category(int Id, string Name, string TranslationKey, string? ProductivityType, string Color, string[] Words);

    public record Group(string Name, string Type, string? OperatingSystem, string? ProcessName);

    private static readonly Category[] Categories =
    [
        new(101, "Development", "webcat.development", "Productive", "#3366cc", ["code", "studio", "git", "terminal", "rider", "stackoverflow"]),
        new(102, "Communication", "webcat.communication", "Productive", "#33aa66", ["mail", "outlook", "slack", "teams", "zoom"]),
        new(103, "Social media", "webcat.socialMedia", "Unproductive", "#cc3333", ["facebook", "twitter", "instagram", "reddit", "tiktok"]),
        new(104, "Entertainment", "webcat.entertainment", "Unproductive", "#cc9933", ["youtube", "netflix", "spotify", "steam", "game"]),
        new(105, "News", "webcat.news", null, "#888888", ["news", "bbc", "cnn"]),
        new(106, "Other", "webcat.other", null, "#cccccc", []),
    ];

    public static void Map(WebApplication app)
    {
        app.MapGet("/webcat/categories", (HttpResponse response) =>
        {
            var list = Categories.Select(c => new { c.Id, c.Name, c.TranslationKey, c.ProductivityType, c.Color }).ToArray();
            response.Headers.ETag = "\"" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(list))))[..16] + "\"";
            return new { Categories = list };
        });
        app.MapPost("/webcat/groups", (Group[] groups) => groups.Select(g => new
        {
            g.Name, g.Type, g.OperatingSystem, g.ProcessName,
            CategoryId = Categories.First(c => c.Words.Length == 0 || c.Words.Any(w => $"{g.Name} {g.ProcessName}".Contains(w, StringComparison.OrdinalIgnoreCase))).Id,
        }));
    }
}
