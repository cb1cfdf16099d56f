namespace Oblatix.CyveTor.Server.Plugins.Connections;

/// <summary>
/// How the client runs a connection action.
/// </summary>
public enum ConnectionActionType
{
    Default,
    Danger,
    Api,
    Redirect,
    DialogClose,
}
