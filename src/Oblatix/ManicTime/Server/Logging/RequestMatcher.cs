/*
 * Decides whether an HTTP request gets debug request logging. Create turns RequestLoggingSettings
 * into sets and parsed path patterns, leaving each filter null when its setting is absent. IsMatch
 * requires logging to be enabled and every non-null filter to accept the request, so a null filter
 * lets any request through.
 */
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Logging;

public class RequestMatcher(
    Func<bool> debugLogEnabled,
    bool logAllDebugRequests,
    IReadOnlySet<IPAddress> addresses,
    IReadOnlySet<string> deviceNames,
    IReadOnlySet<string> environmentIds,
    RequestMatcherPath[] paths)
{
    /// <summary>
    /// Called on every request, so a change in the debug setting takes effect without building a
    /// new matcher.
    /// </summary>
    private readonly Func<bool> _debugLogEnabled = debugLogEnabled;
    private readonly bool _logAllDebugRequests = logAllDebugRequests;
    private readonly IReadOnlySet<IPAddress> _addresses = addresses;
    private readonly IReadOnlySet<string> _deviceNames = deviceNames;
    private readonly IReadOnlySet<string> _environmentIds = environmentIds;
    private readonly RequestMatcherPath[] _paths = paths;

    public static RequestMatcher Create(
        Func<bool> debugLogEnabled,
        RequestLoggingSettings requestLoggingSettings,
        ILogger<RequestMatcher> logger)
    {
        // Absent settings become null filters. If every configured address is invalid, the set is
        // empty rather than null, so no request passes the address check.
        return new(
            debugLogEnabled,
            requestLoggingSettings.LogAllDebugRequests,
            requestLoggingSettings.Addresses is null ? null! : ParseAddresses(requestLoggingSettings.Addresses).ToHashSet(),
            requestLoggingSettings.DeviceNames?.ToHashSet()!,
            requestLoggingSettings.EnvironmentIds?.ToHashSet()!,
            requestLoggingSettings.Paths?.Select(RequestMatcherPath.Parse).ToArray()!);

        // Invalid entries are skipped with a warning; ToHashSet runs this iterator once, so each
        // warning is logged once, at creation.
        IEnumerable<IPAddress> ParseAddresses(IEnumerable<string> settingsAddresses)
        {
            foreach (var address in settingsAddresses)
            {
                if (IPAddress.TryParse(address, out var ipAddress))
                    yield return ipAddress;
                else
                    logger.LogWarning("Invalid IP address {address}. It will be ignored", address);
            }
        }
    }

    public bool IsMatch(HttpContext context)
    {
        // The request path loses its trailing slash so "/x/" compares as "/x", the same trimming
        // RequestMatcherPath.Parse applies to patterns.
        return IsLoggingEnabled()
               && IsAddressMatch()
               && ValidRequestPath(context.Request.Path.ToString().TrimEnd('/'))
               && IsValueInHeader("ManicTime-Env-DeviceSystemName", _deviceNames)
               && IsValueInHeader("ManicTime-Env-EnvironmentId", _environmentIds);

        // && binds tighter than ||: logging is on when debug is enabled, or when
        // LogAllDebugRequests is set and the request carries an X-Request-ID header.
        bool IsLoggingEnabled() =>
            _debugLogEnabled() || _logAllDebugRequests && context.Request.Headers.ContainsKey("X-Request-ID");

        // With an address set configured, a request with no remote address does not match.
        bool IsAddressMatch() =>
            _addresses is null || context.Connection.RemoteIpAddress is { } remoteIpAddress && _addresses.Contains(remoteIpAddress);

        bool ValidRequestPath(string requestPath) =>
            _paths is null || _paths.Any(path => path.Matches(requestPath));

        // The whole header value is compared with the set's default string comparer, so matching
        // is case-sensitive, and several header values joined into one string will not match a
        // single entry.
        bool IsValueInHeader(string headerName, IReadOnlySet<string> values) =>
            values is null || context.Request.Headers.TryGetValue(headerName, out var headerValue) && values.Contains(headerValue.ToString());
    }
}
