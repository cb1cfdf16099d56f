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
        var url = $"public/message?message={message}&messageType={messageType.ToString().ToLowerInvariant()}";
        return returnUrl == null ? url : url + "&returnUrl=" + Uri.EscapeDataString(returnUrl);
    }
}
