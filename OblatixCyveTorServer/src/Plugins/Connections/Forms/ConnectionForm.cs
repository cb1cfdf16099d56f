using Oblatix.CyveTor.Server.Plugins.Connections;

namespace Oblatix.CyveTor.Server.Plugins.Connections.Forms;

/// <summary>
/// A dialog a plug-in shows: its fields and the actions under them.
/// </summary>
public record ConnectionForm(string Title, string HelpLink, ConnectionInputField[] Fields, ConnectionAction[] Actions);

public record ConnectionInputField(string Id, string Type, string Label, string? Value = null, string? Error = null)
{
    public const string TypeString = "string";
}
