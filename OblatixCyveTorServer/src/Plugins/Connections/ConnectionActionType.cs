using System.Text.Json.Serialization;

namespace Oblatix.CyveTor.Server.Plugins.Connections;

/// <summary>
/// How the client runs a connection action.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ConnectionActionType>))]
public enum ConnectionActionType
{
    Default,
    Danger,
    Api,
    Redirect,
    DialogClose,
    Html,
}
