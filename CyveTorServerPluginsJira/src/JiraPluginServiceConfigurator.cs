using CyveTor.Server.Plugins.Jira.Reporting;
using CyveTor.Server.Plugins.Jira.Reporting.Database;
using CyveTor.Server.Plugins.Jira.Reporting.EmailReports;
using Oblatix.CyveTor.Server.DataExport;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Shared.DataExport.File;

namespace CyveTor.Server.Plugins.Jira;

public class JiraPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        // Every service is a singleton, so each has one instance shared by all requests; the mail
        // scheduler is the one the plugin constructor receives.
        services.AddSingleton<JiraSyncReportDatabase>();
        services.AddSingleton<SyncReportService>();
        services.AddSingleton<TempFileHandler>();
        services.AddSingleton<FileDataExportService>();
        services.AddSingleton<JiraReportFileGenerator>();
        services.AddSingleton<JiraReportMailSender>();
        services.AddSingleton<JiraReportMailScheduler>();
    }
}
