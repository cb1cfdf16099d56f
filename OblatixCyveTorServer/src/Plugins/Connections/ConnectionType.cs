using Oblatix.CyveTor.Shared.EnumServices;

namespace Oblatix.CyveTor.Server.Plugins.Connections;

/// <param name="Name">Gets unique name of the main plugin connection.</param>
/// <param name="Description">Gets description of plugin connection that is visible to end user.</param>
/// <param name="Action">Gets the main plugin connection, that will be used when CyveTor connects to 3rd party plugins.</param>
public record ConnectionType([PlString] string Name, [PlString] string Description, ConnectionAction Action);
