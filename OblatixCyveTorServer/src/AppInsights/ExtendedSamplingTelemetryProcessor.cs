/*
 * Telemetry processor that protects chosen items from being sampled away. It sets their
 * SamplingPercentage to 100 when they are traces at or above a minimum severity, or carry a
 * CategoryName matching an excluded prefix. Every item, changed or not, is handed to the next
 * processor. Both checks are optional and independent: a null severity or a null or empty category
 * list disables that check. The next processor is required; the constructor throws on null.
 */
using System;
using System.Linq;

using Oblatix.CyveTor.Shared.Helpers;

using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;

namespace Oblatix.CyveTor.Server.AppInsights
{
    public class ExtendedSamplingTelemetryProcessor : ITelemetryProcessor
    {
        private readonly ITelemetryProcessor _next;
        private readonly string[] _excludedCategories;
        private readonly SeverityLevel? _excludedMinSeverityLevel;

        public ExtendedSamplingTelemetryProcessor(ITelemetryProcessor next, string[] excludedCategories, SeverityLevel? excludedMinSeverityLevel)
        {
            _next = next ?? throw new ArgumentNullException(nameof(next));
            _excludedCategories = excludedCategories;
            _excludedMinSeverityLevel = excludedMinSeverityLevel;
        }

        public void Process(ITelemetry telemetry)
        {
            // Only items implementing ISupportSampling can be marked. Either check matching is
            // enough, and the severity check runs first.
            if (telemetry is ISupportSampling st && (IsExcludedSeverityLevel(telemetry) || IsExcludedCategory(telemetry)))
            {
                st.SamplingPercentage = 100;
            }
            _next.Process(telemetry);
        }

        private bool IsExcludedSeverityLevel(ITelemetry telemetry)
        {
            if (_excludedMinSeverityLevel.HasValue && telemetry is TraceTelemetry tt)
            {
                // With a minimum of Warning, an Error trace returns true and an Information trace
                // returns false. A trace with no severity compares as false.
                return tt.SeverityLevel >= _excludedMinSeverityLevel;
            }
            return false;
        }

        private bool IsExcludedCategory(ITelemetry telemetry)
        {
            // Only items exposing a property bag can carry a CategoryName.
            if (_excludedCategories?.Any() == true && telemetry is ISupportProperties sp)
            {
                if (sp.Properties.TryGetValue("CategoryName", out string categoryName) && !string.IsNullOrWhiteSpace(categoryName))
                {
                    // Prefix match, case-insensitive: "Oblatix.CyveTor" matches
                    // "oblatix.cyvetor.Server.Foo".
                    return _excludedCategories.Any(c => categoryName.StartsWith(c, StringComparison.OrdinalIgnoreCase));
                }
            }
            // A missing, empty or whitespace category never matches.
            return false;
        }
    }
}
