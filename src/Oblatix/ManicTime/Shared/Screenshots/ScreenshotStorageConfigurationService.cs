using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Shared.Screenshots;

/// <summary>
/// Screenshot storage; its provider is set by the start before the container is built.
/// </summary>
public class ScreenshotStorageConfigurationService : IStartupService
{
    public static string DefaultProviderName { get; set; }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        ApplicationLog.WriteInfo("Screenshot storage: " + DefaultProviderName);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
