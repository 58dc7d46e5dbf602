using System.Reflection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Web.Logging;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Server.Shell
{
    /// <summary>
    /// Kestrel at the settings' URL; the ASP.NET services live in a child lifetime scope of the
    /// application container, so controllers get the application's classes.
    /// </summary>
    public class WebHost(IContainer container, IGlobalAppSettingsSnapshot settings) : IWebHost, IDisposable
    {
        private IHost _host;

        public string Url { get; } = settings.Get<string>("Url");

        public void Initialize<TStartup>(Assembly[] additionalControllerAssemblies, FileLoggerWriter fileLoggerWriter)
            where TStartup : class
        {
            // One logger factory for the container and the host, writing to the log file.
            var loggerFactory = container.Resolve<ILoggerFactory>();
            loggerFactory.AddProvider(fileLoggerWriter);
            _host = new HostBuilder()
                .UseServiceProviderFactory(new AutofacChildLifetimeScopeServiceProviderFactory(container,
                    builder => builder.RegisterInstance(loggerFactory).ExternallyOwned()))
                .ConfigureWebHost(web => web
                    .UseKestrel()
                    .UseUrls(Url)
                    // Startup's assembly gives the controllers; the additional ones are added to it.
                    .UseStartup(_ => (TStartup)Activator.CreateInstance(typeof(TStartup), container))
                    .ConfigureServices(services => additionalControllerAssemblies
                        .Aggregate(services.AddControllers(), (mvc, assembly) => mvc.AddApplicationPart(assembly))))
                .Build();
        }

        public bool Start()
        {
            _host.Start();
            ApplicationLog.WriteInfo("Server listening on " + Url);
            return true;
        }

        public void Stop(string reason)
        {
            ApplicationLog.WriteInfo("Stopping server (" + reason + ")...");
            _host.StopAsync().Wait();
        }

        public void Dispose() => _host?.Dispose();
    }
}
