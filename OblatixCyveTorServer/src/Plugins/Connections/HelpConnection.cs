namespace Oblatix.CyveTor.Server.Plugins.Connections;

/// <summary>
/// One connection entry with its state and the single action it offers.
/// </summary>
public record HelpConnection(string Id, string Name, string Description, bool IsConnected, ConnectionAction Action, string IconName);
