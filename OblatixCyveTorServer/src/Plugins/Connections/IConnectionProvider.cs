namespace Oblatix.CyveTor.Server.Plugins.Connections;

/// <summary>
/// What a plug-in lists in "My connections", the connection types it offers and its onboarding entry.
/// </summary>
public interface IConnectionProvider
{
    Connection[] GetConnections(ConnectionContext context);

    ConnectionType[] GetConnectionTypes(ConnectionContext context);

    HelpConnection? GetHelpConnection(ConnectionContext context);
}

/// <summary>
/// A plug-in's entry in the administrator's "Connections configuration"; null for none.
/// </summary>
public interface IConnectionConfigurationProvider
{
    Connection? GetConnectionConfiguration(ConnectionContext context);
}
