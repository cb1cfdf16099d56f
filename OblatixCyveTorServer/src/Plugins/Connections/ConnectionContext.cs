/*
 * Carries the settings snapshot, translation texts and timelines that a connection provider reads
 * while it builds its connections.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.Plugins.Connections;

public class ConnectionContext
{
    public IGlobalAppSettingsSnapshot AppSettingsSnapshot { get; }
    public IReadOnlyDictionary<string, string> Translation { get; }
    /// <summary>
    /// The registry passes null here for its configuration and help queries.
    /// </summary>
    public Timeline[] Timelines { get; }

    public ConnectionContext(IGlobalAppSettingsSnapshot appSettingsSnapshot,
        IReadOnlyDictionary<string, string> translation,
        Timeline[] timelines)
    {
        AppSettingsSnapshot = appSettingsSnapshot;
        Translation = translation;
        Timelines = timelines;
    }
}
