namespace Oblatix.ManicTime.Shared.StartupServices;

/// <summary>
/// Starts the registered start-up services in order and stops them in reverse order.
/// </summary>
public class StartupServiceController(IEnumerable<IStartupService> services)
{
    public async Task StartAllServicesAsync(CancellationToken cancellationToken)
    {
        foreach (var service in services)
            await service.StartAsync(cancellationToken);
    }

    /// <summary>
    /// Each service gets at most the given time; a timeout throws.
    /// </summary>
    public async Task StopAllServicesAsync(TimeSpan timeoutPerService, CancellationToken cancellationToken)
    {
        foreach (var service in services.Reverse())
            await service.StopAsync(cancellationToken).WaitAsync(timeoutPerService, cancellationToken);
    }
}
