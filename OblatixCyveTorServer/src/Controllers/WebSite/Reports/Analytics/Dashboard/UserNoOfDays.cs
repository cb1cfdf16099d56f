/*
 * Pairs a name with a count of days for the dashboard.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Dashboard;

public class UserNoOfDays
{
    public string Name { get; set; }
    public int NoOfDays { get; set; }
}
