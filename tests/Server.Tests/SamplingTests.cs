/*
 * Swaps the running server's telemetry channel for an in-memory collector and sends a mix of items
 * through a TelemetryClient built on the host's configuration. It then checks that exactly the
 * items the settings file spares from sampling reach the channel, in the order they were sent.
 */
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Server.Tests;

[Collection(TestHost.Collection)]
public class SamplingTests(TestHost host)
{
    /// <summary>
    /// Records every item sent. The remaining members exist only to satisfy ITelemetryChannel.
    /// </summary>
    private class Collect : ITelemetryChannel
    {
        public List<ITelemetry> Items { get; } = [];
        public bool? DeveloperMode { get; set; }
        public string EndpointAddress { get; set; }
        public void Send(ITelemetry item) => Items.Add(item);
        public void Flush() { }
        public void Dispose() { }
    }

    private static TraceTelemetry Trace(string category, SeverityLevel? level)
    {
        var trace = new TraceTelemetry(category + level) { SeverityLevel = level };
        // CategoryName is set only when a category is given, so Trace(null, null) carries neither
        // a category nor a severity.
        if (category != null) trace.Properties["CategoryName"] = category;
        return trace;
    }

    /// <summary>TestHost's settings file samples at 0 %, sparing requests, Microsoft categories and warnings.</summary>
    [Fact]
    public void The_running_servers_telemetry_is_sampled_by_the_settings_file()
    {
        var configuration = host.WebServices.GetRequiredService<TelemetryConfiguration>();
        var sink = configuration.DefaultTelemetrySink;
        var channel = sink.TelemetryChannel;
        var collect = new Collect();
        sink.TelemetryChannel = collect;
        try
        {
            var client = new TelemetryClient(configuration);
            var kept = new ITelemetry[]
            {
                Trace("App", SeverityLevel.Warning), Trace("Microsoft.AspNetCore.Hosting", SeverityLevel.Information),
                new RequestTelemetry { Name = "GET /" },
            };
            // Dropped items are an Information trace from a non-Microsoft category, a trace with
            // no category or level, and an event. Kept items are a warning, a Microsoft category
            // and a request.
            var dropped = new ITelemetry[] { Trace("App", SeverityLevel.Information), Trace(null, null), new EventTelemetry("App") };
            // Dropped items are sent first, so the equality check shows both that none of them
            // arrived and that the kept items came through in order.
            foreach (var item in dropped.Concat(kept))
                client.Track(item);

            Assert.Equal(kept, collect.Items);
        }
        finally
        {
            // The configuration belongs to the running host, so its channel is restored even when
            // an assert fails.
            sink.TelemetryChannel = channel;
        }
    }
}
