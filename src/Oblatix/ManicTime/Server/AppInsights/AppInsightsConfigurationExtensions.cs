using Microsoft.ApplicationInsights.AspNetCore.Extensions;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.ApplicationInsights.DataContracts;
using System.Linq;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.AppInsights;

public static class AppInsightsConfigurationExtensions
{
    /// <summary>
    /// Sampling is set up only for a Percentage from 0 to 100; null or out of range leaves the
    /// telemetry chain untouched, which also makes the Value below safe.
    /// </summary>
    public static IApplicationBuilder ConfigureAppInsights(this IApplicationBuilder app)
    {
        var settings = app.ApplicationServices.GetService<IOptions<AppInsightsSamplingSettings>>()!.Value;

        if (settings.Percentage >= 0 && settings.Percentage <= 100)
        {
            var telemetryProcessors = app.ApplicationServices
                .GetService<TelemetryConfiguration>()!
                .DefaultTelemetrySink.TelemetryProcessorChainBuilder;

            if (settings.ExcludedCategories != null || settings.ExcludedMinSeverityLevel != null)
            {
                // Added ahead of sampling so the SamplingPercentage of 100 it sets is already in
                // place when the sampler runs.
                telemetryProcessors.Use(next => new ExtendedSamplingTelemetryProcessor(next, settings.ExcludedCategories, settings.ExcludedMinSeverityLevel));
            }

            // e.g. ["Event","Exception"] becomes "Event,Exception"; null leaves every type subject
            // to sampling.
            var encodedExcludedTypes = settings.ExcludedTypes == null ? null : string.Join(",", settings.ExcludedTypes);
            telemetryProcessors.UseSampling(settings.Percentage!.Value, excludedTypes: encodedExcludedTypes);

            // Without Build the processors added above are never put into the sink's chain.
            telemetryProcessors.Build();

            app.ApplicationServices
                .GetService<ILoggerFactory>()!
                .CreateLogger(typeof(AppInsightsConfigurationExtensions).FullName!)
                .LogInformation("Sampling enabled: " + settings.ToJson());
        }

        return app;
    }
}

/// <summary>
/// Bound from configuration. Percentage is the share of telemetry kept, 0 to 100; outside that
/// range sampling is not configured.
/// </summary>
public class AppInsightsSamplingSettings
{
    public double? Percentage { get; set; }

    /// <summary>
    /// Dictates which telemetry types should be excluded from sampling.
    /// If null, no events wil be excluded.
    /// </summary>
    public string[]? ExcludedTypes { get; set; }

    /// <summary>
    /// Dictates which events should be excluded, comparison behavior is StartsWith for category name.
    /// If null, no events wil be excluded.
    /// </summary>
    public string[]? ExcludedCategories { get; set; }

    /// <summary>
    /// Dictates which events should be excluded. If null, no events wil be excluded.
    /// </summary>
    public SeverityLevel? ExcludedMinSeverityLevel { get; set; }
}
