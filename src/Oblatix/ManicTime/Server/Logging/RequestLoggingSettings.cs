namespace Oblatix.ManicTime.Server.Logging;

/// <summary>Filters for detailed request logging; a null list applies no filter (see RequestMatcher).</summary>
public class RequestLoggingSettings
{
    public bool LogAllDebugRequests { get; set; }
    public string[] Addresses { get; set; }
    public string[] DeviceNames { get; set; }
    public string[] EnvironmentIds { get; set; }
    public string[] Paths { get; set; }
}
