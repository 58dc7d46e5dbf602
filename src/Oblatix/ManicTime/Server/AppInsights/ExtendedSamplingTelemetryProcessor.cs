/*
 * Marks some Application Insights telemetry as fully sampled before passing it down the processor
 * chain. Trace items at or above a configured minimum severity, and any item whose "CategoryName"
 * property starts with a configured prefix, get SamplingPercentage set to 100. Every item, marked
 * or not, then goes to the next processor. ConfigureAppInsights adds this processor ahead of
 * UseSampling, and only when categories or a minimum severity are configured.
 */
using System;
using System.Linq;
using Oblatix.ManicTime.Shared.Helpers;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;

namespace Oblatix.ManicTime.Server.AppInsights;

public class ExtendedSamplingTelemetryProcessor : ITelemetryProcessor
{
    private readonly ITelemetryProcessor _next;
    private readonly string[]? _excludedCategories;
    private readonly SeverityLevel? _excludedMinSeverityLevel;
    
    public ExtendedSamplingTelemetryProcessor(ITelemetryProcessor next, string[]? excludedCategories, SeverityLevel? excludedMinSeverityLevel)
    {
        // A null next processor fails at construction instead of on the first telemetry item.
        _next = next ?? throw new ArgumentNullException(nameof(next));
        _excludedCategories = excludedCategories;
        _excludedMinSeverityLevel = excludedMinSeverityLevel;
    }
    
    public void Process(ITelemetry telemetry)
    {
        // Items that don't implement ISupportSampling are never marked and just pass through.
        if (telemetry is ISupportSampling supportSampling)
        {
            // The category check runs only when the severity check returns false.
            if (IsExcludedSeverityLevel(telemetry) || IsExcludedCategory(telemetry))
            {
                supportSampling.SamplingPercentage = 100;
            }
        }
        
        _next.Process(telemetry);
    }

    private bool IsExcludedSeverityLevel(ITelemetry telemetry)
    {
        if (_excludedMinSeverityLevel is not null && telemetry is TraceTelemetry trace)
        {
            // With Warning configured, an Error trace matches and an Information trace does not,
            // following the SeverityLevel enum order.
            return trace.SeverityLevel >= _excludedMinSeverityLevel;
        }

        return false;
    }

    private bool IsExcludedCategory(ITelemetry telemetry)
    {
        // A null or empty prefix list, or a missing or blank CategoryName, means no match.
        if (_excludedCategories is not null && _excludedCategories.Any() && telemetry is ISupportProperties supportProperties &&
            supportProperties.Properties.TryGetValue("CategoryName", out var category) && !string.IsNullOrWhiteSpace(category))
        {
            // The prefix match ignores case, so "Microsoft." matches
            // "microsoft.AspNetCore.Hosting".
            return _excludedCategories.Any(c => category.StartsWith(c, StringComparison.OrdinalIgnoreCase));
        }

        return false;
    }
}
