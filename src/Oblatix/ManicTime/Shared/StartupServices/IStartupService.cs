namespace Oblatix.ManicTime.Shared.StartupServices;

/// <summary>A service started with the server and stopped with it.</summary>
public interface IStartupService
{
	Task StartAsync(CancellationToken cancellationToken);
	Task StopAsync(CancellationToken cancellationToken);
}
