using Oblatix.CyveTor.Shared.Reporting.ReportQueries;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;

public static class IncludeLeaveHelper
{
    /// <summary>
    /// Leave is a user's: it is shown where a report's rows are users or their devices.
    /// </summary>
    public static bool ShouldIncludeLeaveType(GroupByUnit? groupBy) => groupBy is GroupByUnit.User or GroupByUnit.Device;
}
