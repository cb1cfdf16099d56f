using CyveTor.Server.Plugins.Office365Calendar.DataAccess;
using CyveTor.Server.Plugins.Office365Calendar.Settings;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Shared.Plugins;
using Oblatix.CyveTor.Shared.Timelines.ExternalSources;

namespace CyveTor.Server.Plugins.Office365Calendar;

[Plugin]
public class Office365CalendarPlugin
{
    public const string Id = "CyveTor.Server.Plugins.Office365Calendar";
    public const string PluginRoot = "office365Calendar";
    /// <summary>
    /// One key names both the source of the calendar timelines and the registered activity reader.
    /// The two must stay equal.
    /// </summary>
    public const string TimelineSourceKey = "CyveTor/Office365Calendar";

    public Office365CalendarPlugin(ConnectionRegistry connectionRegistry, TimelineSourceRegistry timelineSourceRegistry,
        ConnectionProvider connectionProvider, ActivityReader activityReader)
    {
        // Makes this plugin a connection provider and the reader for activities of its external
        // timelines.
        connectionRegistry.Register(Id, connectionProvider);
        timelineSourceRegistry.RegisterExternalSourceActivityReader(TimelineSourceKey, activityReader);
    }
}
