using Autofac;
using Oblatix.CyveTor.Server.Client;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Overtime;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Usage;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared;
using Oblatix.CyveTor.Server.Reporting.ReportQueries;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.ActiveUsers;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.StartEnd;
using Oblatix.CyveTor.Server.WorkFreeDays;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.LastActiveTime;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.TopGroups;

namespace Oblatix.CyveTor.Server.Reporting;

/// <summary>
/// The work calendar and the reports over the activities.
/// </summary>
public class ReportsModule : Module
{
    /// <summary>
    /// Three services are registered as single instances and shared by every scope. All the others
    /// get one instance per lifetime scope, so they are not shared between scopes.
    /// </summary>
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<OvertimeService>().InstancePerLifetimeScope();
        builder.RegisterType<UsageControllerService>().InstancePerLifetimeScope();
        builder.RegisterType<WorkFreeDaysService>().SingleInstance();
        builder.RegisterType<RangeServiceProvider>().SingleInstance();
        builder.RegisterType<ClientContextAccessor>().As<IClientContextAccessor>().SingleInstance();
        builder.RegisterType<ControllerTimelineFilterFactory>().InstancePerLifetimeScope();
        builder.RegisterType<AnalyticsService>().InstancePerLifetimeScope();
        builder.RegisterType<DayWorkSummaryCalculator>().InstancePerLifetimeScope();
        builder.RegisterType<DayWorkSummaryReader>().InstancePerLifetimeScope();
        builder.RegisterType<GroupDayWorkSummaryReport>().InstancePerLifetimeScope();
        builder.RegisterType<TopGroupsReports>().InstancePerLifetimeScope();
        builder.RegisterType<LastActiveTimeReport>().InstancePerLifetimeScope();
        builder.RegisterType<ActiveUserReader>().InstancePerLifetimeScope();
        // Adds the start/end report registrations whenever this module is loaded.
        builder.RegisterModule<StartEndModule>();
    }
}
