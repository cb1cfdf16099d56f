/*
 * Holds one web source connection: its id, display name, timeline key and URL settings.
 */
namespace CyveTor.Server.Plugins.WebSource.Settings;

public record WebSourceConnection(
    string? Id,
    string? Name,
    string? TimelineKey,
    WebSourceSettings Settings);
