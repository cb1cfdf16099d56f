using System.Diagnostics.CodeAnalysis;

namespace Oblatix.CyveTor.Server.Plugins.Connections;

/// <param name="_plugin"> URL of the plugin. </param>
public class ConnectionUrls
{
    /// <summary>
    /// Plugin segment placed after the route root in every built link.
    /// </summary>
    private readonly string _plugin;

    public ConnectionUrls(string plugin)
    {
        _plugin = plugin;
    }

    /// <param name="form"> Form or action defined with ViewForm or DoForm methods. </param>
    /// <param name="id"> Id of the connection. </param>
    public string MyConnectionsForm(string form, string? id = null)
    {
        // Without an id the query string is left out. For example, form "edit", plugin "p" and id
        // "5" give "private/administration/myConnections/p/edit?id=5".
        return id != null ? $"{MyConnections}/{_plugin}/{form}?id={id}" : $"{MyConnections}/{_plugin}/{form}";
    }

    /// <param name="form"> Form or action defined with ViewForm or DoForm methods. </param>
    /// <param name="id"> Id of the connection. </param>
    public string ConnectionsConfigurationForm(string form, string? id = null)
    {
        return id != null
            ? $"{ConnectionsConfiguration}/{_plugin}/{form}?id={id}"
            : $"{ConnectionsConfiguration}/{_plugin}/{form}";
    }

    /// <param name="action"> Name of the API action defined with ViewApi or DoApi methods. </param>
    /// <param name="id"> Id of the connection. </param>
    public string ApiAction(string action, string? id = null)
    {
        // The id is inserted without escaping, so it must already be URL-safe.
        return id != null ? $"{UiApiRoot}/{_plugin}/{action}?id={id}" : $"{UiApiRoot}/{_plugin}/{action}";
    }

    /// <param name="id"> Id of the connection. </param>
    public string OAuthUri(string? id = null)
    {
        // Same shape as ApiAction with the fixed action "getoauthuri".
        return id != null ? $"{UiApiRoot}/{_plugin}/getoauthuri?id={id}" : $"{UiApiRoot}/{_plugin}/getoauthuri";
    }

    public string EditConfiguration()
    {
        // Takes no id, so the link is the same for every connection of this plugin.
        return $"{UiApiRoot}/{_plugin}/editconfiguration";
    }

    /// <summary>
    ///     Plugins that provide UI for configurable connection to 3rd party API with OAuth2.0 should use the url returned
    ///     from this method in their redirect configuration correctly set up with the OAuth API.
    ///     E.g.:
    ///     Add URL with
    ///     <see
    ///         cref="EditConfiguration" />
    ///     endpoint to your plugin.
    ///     Display the URL with redirect return value of this method
    ///     <see
    ///         cref="RedirectUriEndpoint" />
    ///     to the end user so that they can set up correct redirect with the 3rd party API.
    ///     Use the same value to request the 'code' value as the redirect parameter in the code request.
    ///     Retrieve state id and connection id in the callback endpoint that you can use to identify particular request and
    ///     store the received token.
    /// </summary>
    /// <param name="id"> Id of the connection. </param>
    public string RedirectUriEndpoint(string? id = null)
    {
        // Gives "ui-api/{plugin}/callback", with "?id=" added when an id is given. The plugin must
        // expose a "callback" API action for this redirect to resolve.
        return ApiAction("callback", id);
    }

    /// <param name="id"> Id of the connection. </param>
    public string SyncReports(string? id = null)
    {
        // Uses the administration root rather than MyConnections or ConnectionsConfiguration,
        // giving "private/administration/{plugin}/syncReports".
        return id != null
            ? $"private/administration/{_plugin}/syncReports?id={id}"
            : $"private/administration/{_plugin}/syncReports";
    }

    /// <summary>
    ///     returns the special Uri with the message that will be displayed in the Information panel afterwards,
    ///     expected to be called from one of the DoAction methods within connection provider.
    ///     Uri with the message has form:
    ///     "{HttpContext.Request.Scheme}://{HttpContext.Request.Host}/public/message?message=&lt;messageText&gt;&amp;messageType=&lt;messageType&gt;&amp;returnUrl=&lt;returnUrl&gt;"
    /// </summary>
    /// <param name="message">Message text to show.</param>
    /// <param name="messageType">Should be one of these: error, success, information</param>
    /// <param name="returnUrl">
    ///     Page to return to afterwards, if not provided, then only message will be
    ///     shown and then return to the page user was before.
    /// </param>
    public string Message(string message, UrlMessageType messageType, string? returnUrl = null)
    {
        // Delegates to the shared Urls helper, so the message link format is defined there and not
        // by the plugin.
        return Urls.Message(message, messageType, returnUrl);
    }

    /// <summary>
    /// These routes have no leading slash, so every built link is relative.
    /// </summary>
    public static readonly string MyConnections = "private/administration/myConnections";
    public static readonly string ConnectionsConfiguration = "private/administration/connectionsConfiguration";
    public const string UiApiRoot = "ui-api";
}
