using CyveTor.Server.Plugins.Jira.Reporting.EmailReports;
using Oblatix.CyveTor.Server.Plugins.Scheduler;
using Oblatix.CyveTor.Shared.Plugins;

namespace CyveTor.Server.Plugins.Jira;

[Plugin]
public class JiraPlugin
{
    public const string Id = "CyveTor.Server.Plugins.Jira";

    /// <summary>
    /// Registering under the plugin Id ties the report mail scheduler to this plugin in the
    /// scheduler registry.
    /// </summary>
    public JiraPlugin(PluginSchedulerRegistry schedulerRegistry, JiraReportMailScheduler reportMailScheduler)
    {
        schedulerRegistry.Register(Id, reportMailScheduler);
    }
}
