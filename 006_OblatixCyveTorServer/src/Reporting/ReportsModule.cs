using Autofac;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.WorkFreeDays;

namespace Oblatix.CyveTor.Server.Reporting;

/// <summary>
/// The work calendar and the reports over the activities.
/// </summary>
public class ReportsModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<WorkFreeDaysService>().SingleInstance();
        builder.RegisterType<RangeServiceProvider>().SingleInstance();
    }
}
