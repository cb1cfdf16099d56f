namespace Oblatix.CyveTor.Server.Plugins.Connections;

/// <summary>
/// Error is 0, the default value of this type.
/// </summary>
public enum UrlMessageType
{
    Error,
    Success,
    Information,
    Warning,
}
