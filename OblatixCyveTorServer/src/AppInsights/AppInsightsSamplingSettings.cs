/*
 * Options for telemetry sampling. A null Percentage, or one outside 0 to 100, turns sampling off
 * and the other options with it.
 */
namespace Oblatix.CyveTor.Server.AppInsights
{
    public class AppInsightsSamplingSettings
    {
        public double? Percentage { get; set; }

        public string[] ExcludedTypes { get; set; }

        public string[] ExcludedCategories { get; set; }

        public Microsoft.ApplicationInsights.DataContracts.SeverityLevel? ExcludedMinSeverityLevel { get; set; }
    }
}
