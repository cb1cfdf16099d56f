/*
 * Describes the single server-wide Office 365 calendar connection for the connections pages,
 * reading everything from SettingsService on each call. Whether a registration is stored decides
 * what users see: without it no connect offer appears. The administrator's entry is always
 * returned, and only its status text changes. The stored connection is shown only to a context
 * whose timelines include its timeline key.
 */
using Oblatix.CyveTor.Server.Plugins.Connections;

namespace CyveTor.Server.Plugins.Office365Calendar.Settings;

/// <summary>
/// The connected calendar in "My connections" of the user who holds its timeline, the sign-in once
/// the administrator has entered the app registration, and that registration's entry.
/// </summary>
public class ConnectionProvider(SettingsService settingsService, ConnectionUrls connectionUrls)
    : IConnectionProvider, IConnectionConfigurationProvider
{
    public Connection[] GetConnections(ConnectionContext context)
    {
        var connection = settingsService.GetConnection();
        // A null Timelines list makes the Any expression null, which fails the != true test, so
        // nothing is listed; the same happens when no timeline in the context matches the stored
        // key.
        if (connection == null || context.Timelines?.Any(x => x.TimelineKey == connection.TimelineKey) != true)
        {
            return [];
        }

        var translation = context.Translation;
        return
        [
            new Connection(translation["office365Calendar.name"], translation["office365Calendar.descriptionIfConnected"],
                translation["office365Calendar.name"],
                [new ConnectionAction(translation["office365Calendar.disconnect"], connectionUrls.ApiAction("disconnect"), ConnectionActionType.Danger)]),
        ];
    }

    public ConnectionType[] GetConnectionTypes(ConnectionContext context)
    {
        // The connect offer, which leads to the OAuth URI, appears only once an app registration
        // is stored.
        if (settingsService.GetConfiguration() == null)
        {
            return [];
        }

        var translation = context.Translation;
        return
        [
            new ConnectionType(translation["office365Calendar.name"], translation["office365Calendar.description"],
                new ConnectionAction(translation["office365Calendar.connect"], connectionUrls.OAuthUri(), ConnectionActionType.Api)),
        ];
    }

    public HelpConnection? GetHelpConnection(ConnectionContext context) => null;

    public Connection? GetConnectionConfiguration(ConnectionContext context)
    {
        var translation = context.Translation;
        var state = settingsService.GetConfiguration() == null ? "office365Calendar.notConfigured" : "office365Calendar.configured";
        return new Connection(translation["office365Calendar.name"], translation[state], translation["office365Calendar.name"],
            [new ConnectionAction(translation["office365Calendar.editConfiguration"], connectionUrls.ConnectionsConfigurationForm("editconfiguration"), default(ConnectionActionType))]);
    }
}
