using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Oblatix.ManicTime.Server.AppInsights;
using Xunit;

namespace Server.Tests;

public class SamplingTests
{
    private class Collect : ITelemetryProcessor
    {
        public List<ITelemetry> Items { get; } = [];
        public void Process(ITelemetry item) => Items.Add(item);
    }

    private static TraceTelemetry Trace(string category, SeverityLevel? level)
    {
        var trace = new TraceTelemetry("m") { SeverityLevel = level };
        if (category != null) trace.Properties["CategoryName"] = category;
        return trace;
    }

    [Fact]
    public void Excluded_categories_and_severities_are_marked_100_and_all_items_pass_on()
    {
        var next = new Collect();
        var processor = new ExtendedSamplingTelemetryProcessor(next, ["Microsoft"], SeverityLevel.Warning);
        var items = new ITelemetry[]
        {
            Trace("microsoft.AspNetCore.Hosting", SeverityLevel.Information),
            Trace("App", SeverityLevel.Error),
            Trace("App", SeverityLevel.Information),
            Trace(null, null),
            new RequestTelemetry { Properties = { ["CategoryName"] = "Microsoft.X" } },
        };
        foreach (var item in items)
            processor.Process(item);

        Assert.Equal(items, next.Items);
        Assert.Equal(new double?[] { 100, 100, null, null, 100 }, items.Select(i => ((ISupportSampling)i).SamplingPercentage));
    }
}
