using Oblatix.CyveTor.Server.Plugins.Connections;

namespace Oblatix.CyveTor.Server;

/// <summary>
/// Links of the server's own pages.
/// </summary>
public static class Urls
{
    /// <summary>
    /// The page that shows <paramref name="message" /> (already URL-encoded), then returns to
    /// <paramref name="returnUrl" />.
    /// </summary>
    public static string Message(string message, UrlMessageType messageType, string? returnUrl = null)
    {
        // message is inserted as given, so the caller encodes it; returnUrl is encoded here.
        var url = $"public/message?message={message}&messageType={messageType.ToString().ToLowerInvariant()}";
        return returnUrl == null ? url : url + "&returnUrl=" + Uri.EscapeDataString(returnUrl);
    }

    // The setup's pages; relative paths, so that NavigationManager.BaseUri + path is the page.

    public static string Index() => "";

    public static string Authentication() => "authentication";

    public static string AddAdmin() => "addAdmin";

    public static string ConnectionStrings(string returnUrl = "") => WithReturnUrl("connectionStrings", returnUrl);

    public static string DatabaseProviders(string returnUrl = "") => WithReturnUrl("databaseProviders", returnUrl);

    public static string DatabaseAdministratorCredentials() => "databaseAdminCredentials";

    /// <summary>
    /// The query already has "?", so WithReturnUrl adds "&amp;":
    /// databaseSettings?newDb=true&amp;returnUrl=...
    /// </summary>
    public static string DatabaseSettings(string returnUrl, bool newDb) => WithReturnUrl("databaseSettings?newDb=" + (newDb ? "true" : "false"), returnUrl);

    /// <summary>
    /// Both values are encoded here, unlike in Message.
    /// </summary>
    public static string Error(string message, string returnUrl) =>
        $"error?message={Uri.EscapeDataString(message)}&returnUrl={Uri.EscapeDataString(returnUrl)}";

    public static string Exit() => "exit";

    public static string Https(string returnUrl = "") => WithReturnUrl("https", returnUrl);

    public static string Language(string returnUrl = "") => WithReturnUrl("language", returnUrl);

    public static string License() => "license";

    public static string PortNumber() => "portNumber";

    /// <summary>
    /// An empty returnUrl leaves the path as it is; "https" with "/a b" gives
    /// "https?returnUrl=%2Fa%20b".
    /// </summary>
    private static string WithReturnUrl(string url, string returnUrl) =>
        returnUrl.Length == 0 ? url : url + (url.Contains('?') ? "&" : "?") + "returnUrl=" + Uri.EscapeDataString(returnUrl);
}
