/*
 * Turns on Application Insights sampling at startup when the configured percentage is usable.
 * ConfigureAppInsights reads AppInsightsSamplingSettings from options and builds the default
 * sink's processor chain. When any category or severity exclusion is set,
 * ExtendedSamplingTelemetryProcessor goes into the chain ahead of the sampling processor. Marked
 * items therefore reach sampling already set to 100 percent. The chain is built and the settings
 * are logged as JSON; otherwise the app is returned untouched.
 */
using Oblatix.CyveTor.Shared;

using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.Extensibility.Implementation;

using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Oblatix.CyveTor.Server.AppInsights
{
    public static class AppInsightsConfigurationExtensions
    {
        public static IApplicationBuilder ConfigureAppInsights(this IApplicationBuilder app)
        {
            AppInsightsSamplingSettings samplingSettings = app.ApplicationServices.GetService<IOptions<AppInsightsSamplingSettings>>().Value;
            // A null Percentage fails this pattern, as does a value like 150 or -1, and then no
            // sampling is installed. That is also why the later `!.Value` cannot see null.
            if (samplingSettings.Percentage is >= 0 and <= 100)
            {
                TelemetryConfiguration telemetryConfiguration = app.ApplicationServices.GetService<TelemetryConfiguration>();
                TelemetryProcessorChainBuilder builder = telemetryConfiguration.DefaultTelemetrySink.TelemetryProcessorChainBuilder;
                if (samplingSettings.ExcludedCategories != null || samplingSettings.ExcludedMinSeverityLevel != null)
                {
                    // Registered before UseSampling so its percentage change happens first in the
                    // chain.
                    builder.Use(next => new ExtendedSamplingTelemetryProcessor(next, samplingSettings.ExcludedCategories, samplingSettings.ExcludedMinSeverityLevel));
                }
                // For example, ["Request","Exception"] becomes "Request,Exception". A null array
                // passes null on to UseSampling.
                string excludedTypesString = samplingSettings.ExcludedTypes != null ? string.Join(",", samplingSettings.ExcludedTypes) : null;
                builder.UseSampling(samplingSettings.Percentage!.Value, excludedTypesString);
                builder.Build();
                app.ApplicationServices.GetService<ILoggerFactory>()
                    .CreateLogger(typeof(AppInsightsConfigurationExtensions).FullName)
                    .LogInformation("Sampling enabled: " + samplingSettings.ToJson());
            }
            return app;
        }
    }
}
