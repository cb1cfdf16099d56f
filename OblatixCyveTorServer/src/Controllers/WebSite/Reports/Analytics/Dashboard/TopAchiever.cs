/*
 * Holds a name and an optional numeric value for a dashboard top achiever.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Dashboard;

public class TopAchiever
{
    public string Name { get; set; }
    public long? Value { get; set; }
}
