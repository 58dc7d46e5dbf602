/*
 * Builds HttpContexts with a fixed path, a remote address and optional headers, and checks which
 * requests a RequestMatcher selects for a given debug flag and set of RequestLoggingSettings
 * filters.
 */
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging.Abstractions;
using Oblatix.ManicTime.Server.Logging;
using Xunit;

namespace Server.Tests;

public class RequestMatcherTests
{
    private static HttpContext Request(string ip, params (string, string)[] headers)
    {
        var context = new DefaultHttpContext();
        context.Request.Path = "/api/x";
        context.Connection.RemoteIpAddress = IPAddress.Parse(ip);
        foreach (var (name, value) in headers)
            context.Request.Headers[name] = value;
        return context;
    }

    /// <summary>
    /// The debug flag reaches the matcher as a lambda that returns the fixed argument.
    /// </summary>
    private static RequestMatcher Matcher(bool debug, RequestLoggingSettings settings) =>
        RequestMatcher.Create(() => debug, settings, NullLogger<RequestMatcher>.Instance);

    [Fact]
    public void Filters_null_means_any_empty_means_none_and_request_id_enables_without_debug()
    {
        // With default settings every request matches only while debug is on.
        Assert.True(Matcher(true, new()).IsMatch(Request("10.0.0.1")));
        Assert.False(Matcher(false, new()).IsMatch(Request("10.0.0.1")));
        // An address list whose only entry is not an IP matches nothing.
        Assert.False(Matcher(true, new() { Addresses = ["bad"] }).IsMatch(Request("10.0.0.1")));
        // An empty list, unlike a null one, excludes every request, even one that carries the
        // device-name header.
        Assert.False(Matcher(true, new() { DeviceNames = [] }).IsMatch(Request("10.0.0.1", ("ManicTime-Env-DeviceSystemName", "pc"))));

        var byAddress = Matcher(true, new() { Addresses = ["10.0.0.1"], Paths = ["/api/*"] });
        Assert.True(byAddress.IsMatch(Request("10.0.0.1")));
        Assert.False(byAddress.IsMatch(Request("10.0.0.2")));

        var byHeader = Matcher(true, new() { EnvironmentIds = ["env1"] });
        Assert.True(byHeader.IsMatch(Request("10.0.0.1", ("ManicTime-Env-EnvironmentId", "env1"))));
        Assert.False(byHeader.IsMatch(Request("10.0.0.1", ("ManicTime-Env-EnvironmentId", "env2"))));
        // An environment-id filter refuses a request that lacks the header altogether.
        Assert.False(byHeader.IsMatch(Request("10.0.0.1")));

        // LogAllDebugRequests selects requests that carry X-Request-ID even with debug off, and it
        // selects only those requests.
        var byRequestId = Matcher(false, new() { LogAllDebugRequests = true });
        Assert.True(byRequestId.IsMatch(Request("10.0.0.1", ("X-Request-ID", "1"))));
        Assert.False(byRequestId.IsMatch(Request("10.0.0.1")));
    }
}
