/*
 * One named chart series: a decimal hour total for each display hour.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity.UiRequests;

public record ProductivityByHourChartModel(string Name, decimal[] TotalHours);
