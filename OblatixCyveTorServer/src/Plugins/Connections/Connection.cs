using Oblatix.CyveTor.Shared.EnumServices;

namespace Oblatix.CyveTor.Server.Plugins.Connections;

/// <param name="Name">
///     Gets unique name for plugin. For main connections, this is the same as <see cref="ConnectionType.Name" />, and can
///     be used to retrieve <see cref="ConnectionType" />.
/// </param>
/// <param name="Description">Gets description of the plugin that is visible to end user.</param>
/// <param name="ConnectionType"></param>
/// <param name="Actions">
///     Gets the list of available action links that can be used by specific plugin connection (e.g.: update
///     Jira, get Toggl time entries, etc..). These are Urls that point to endpoints found in
///     <see cref="ConnectionManagerController" />
/// </param>
public record Connection([PlString] string Name, [PlString] string Description, [PlString] string ConnectionType,
    ConnectionAction[] Actions);
