namespace Oblatix.ManicTime.Server.SystemInformation;

public static class HostEnvironment
{
    /// <summary>How the server runs: as a Windows service or in a console.</summary>
    public static string Type => System.Environment.UserInteractive ? "Console" : "Service";
}
