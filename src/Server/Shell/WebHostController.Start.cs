/*
 * Starts the controller in a fixed order: Initialize must build the service provider before the
 * start-up services are resolved from it, and the web host opens only after all those services
 * have finished.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.StartupServices;
using Microsoft.Extensions.DependencyInjection;

namespace Server.Shell
{
    public partial class WebHostController
    {
        public ServerStartupArguments StartupArguments { get; init; } = new();

        /// <summary>
        /// Builds the application, runs its start-up services, then opens the web host.
        /// </summary>
        public void Start(CancellationToken cancellationToken)
        {
            Initialize<Startup>(StartupArguments, [], false);
            _startupServiceController = _serviceProvider.GetRequiredService<StartupServiceController>();
            _startupServiceController.StartAllServicesAsync(cancellationToken).Wait(cancellationToken);
            // When a stop was requested during start-up, the web host is not started and nothing
            // is reported as listening.
            if (!cancellationToken.IsCancellationRequested && _webHost.Start())
                ConsoleWriter.Info("Listening on " + _webHost.Url);
        }
    }
}
