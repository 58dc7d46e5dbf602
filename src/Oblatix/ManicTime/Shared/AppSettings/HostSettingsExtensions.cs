using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Logging;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>The web host's settings; absent keys give the defaults (no sampling, no request filter).</summary>
public static class HostSettingsExtensions
{
    public static AppInsightsSamplingSettings AppInsightsSampling(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<AppInsightsSamplingSettings>("AppInsightsSampling") ?? new AppInsightsSamplingSettings();

    public static RequestLoggingSettings RequestLogging(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<RequestLoggingSettings>("RequestLogging") ?? new RequestLoggingSettings();
}
