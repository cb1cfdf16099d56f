using Autofac;
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Leave;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AnnualLeaveDays;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence;

/// <summary>
/// Leaves, leave types, annual leave allowances and the services of their controllers.
/// </summary>
public class LeaveModule : Module
{
    /// <summary>
    /// Every type here is a single instance per container, shared by all requests.
    /// </summary>
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<LeaveDatabase>().SingleInstance();
        builder.RegisterType<LeaveService>().SingleInstance();
        builder.RegisterType<LeaveTypeDatabase>().SingleInstance();
        builder.RegisterType<AnnualLeaveDatabase>().SingleInstance();
        builder.RegisterType<LeaveTypeControllerService>().SingleInstance();
        builder.RegisterType<LeaveControllerService>().SingleInstance();
        builder.RegisterType<AnnualLeaveReader>().SingleInstance();
        builder.RegisterType<AnnualLeaveControllerService>().SingleInstance();
    }
}
