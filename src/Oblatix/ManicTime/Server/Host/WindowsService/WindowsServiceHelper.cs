using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Host.WindowsService;

public static class WindowsServiceHelper
{
    public static string ServiceName { get; private set; } = "Server";

    /// <summary>
    /// The service name may be given by the settings' "ServiceName".
    /// </summary>
    public static void Initialize(GlobalAppSettings settings) =>
        ServiceName = settings.GetSnapshot().Get<string>("ServiceName") ?? ServiceName;
}
