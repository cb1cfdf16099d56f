/*
 * Header cell pairing a shown value with its type label.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.TimeSheet;

public class TimesheetHeader
{
    public object? Value { get; set; }

    public string? Type { get; set; }
}
