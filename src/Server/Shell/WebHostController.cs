/*
 * Drives the server's lifetime. Initialize sets the working directory, prepares platform services
 * and the data and log folders, builds the dependency container and web host, and can start the
 * host. Stop stops and disposes the host, stops background services, then stops profiling. Each
 * Stop step runs through a helper that logs and swallows exceptions, so later steps still run and
 * the final "stopped" line is always written. The service provider field guards Initialize against
 * a second run on the same instance.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using Oblatix.ManicTime.Os;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Host.WindowsService;
using Oblatix.ManicTime.Server.Logging;
using Oblatix.ManicTime.Server.SystemInformation;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Server.Web.Logging;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Logging.LogEntries;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Screenshots;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Storage;
using Oblatix.ManicTime.Shared.SystemInformation;
using Microsoft.Extensions.DependencyInjection;

namespace Server.Shell
{
    /// <summary>
    /// Host controller for ASP.NET application host. Provides API for initializing, starting and stopping the web host.
    /// </summary>
    public partial class WebHostController
    {
        private readonly GlobalAppSettings _appSettings;
        private readonly FileLoggerWriter _fileLoggerWriter;
        private readonly Func<TimeSpan> _getAppTime;
        /// <summary>
        /// Assigned only once the container is built, so a failed build leaves Initialize callable
        /// again.
        /// </summary>
        private IServiceProvider _serviceProvider;
        /// <summary>
        /// Created in Initialize; Stop stops it, disposes it and clears it.
        /// </summary>
        private IWebHost _webHost;
        private StartupServiceController _startupServiceController;

        public WebHostController(GlobalAppSettings appSettings, FileLoggerWriter fileLoggerWriter,
            Func<TimeSpan> getAppTime)
        {
            _appSettings = appSettings;
            _fileLoggerWriter = fileLoggerWriter;
            _getAppTime = getAppTime;
        }

        public void Stop(string reason)
        {
            try
            {
                using (Profiler.NewTask(nameof(WebHostController) + "." + nameof(Stop))) // Report task to profiler.
                {
                    // Send stop command to app.
                    ExecuteAndLogError(() =>
                    {
                        // With no host there is nothing to stop, so only the log line is written.
                        if (_webHost == null)
                        {
                            ApplicationLog.WriteInfo("Stopping server (" + reason + ")...");
                            return;
                        }

                        _webHost.Stop(reason);
                    });

                    // Dispose application.
                    ExecuteAndLogError(() =>
                    {
                        if (_webHost is IDisposable disposable)
                        {
                            disposable.Dispose();
                            // Cleared only after Dispose returns, so a throwing Dispose leaves the
                            // reference in place.
                            _webHost = null;
                        }
                    });

                    // Shutdown ManicTime/Server background services.
                    ExecuteAndLogError(() =>
                    {
                        // The wait is bounded twice: services get one minute to stop, and the
                        // token aborts the wait after three minutes, throwing into the helper's
                        // catch. A null controller makes the null-conditional skip the whole
                        // chain, including Wait.
                        var cts = new CancellationTokenSource();
                        cts.CancelAfter(TimeSpan.FromMinutes(3));
                        _startupServiceController?.StopAllServicesAsync(TimeSpan.FromMinutes(1), cts.Token).Wait(cts.Token);
                    });
                }

                // ReSharper disable MethodHasAsyncOverload
                // Stop profiling. Do NOT report task to profiler.
                ExecuteAndLogError(() =>
                {
                    ProfilerController.Stop(_getAppTime);
                });
                // ReSharper restore MethodHasAsyncOverload
            }
            finally
            {
                ConsoleWriter.Info("ManicTime Server " + SystemInfo.Current.ApplicationVersionString + " stopped.");
            }
        }

        private void ExecuteAndLogError(Action action)
        {
            try
            {
                // Any exception is logged and dropped, so the caller cannot tell whether the step
                // succeeded.
                action();
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
        }

        public string Initialize<TStartup>(
            ServerStartupArguments startupArguments,
            Assembly[] additionalControllerAssemblies,
            bool start)
            where TStartup : class
        {
            if (_serviceProvider != null) throw new InvalidOperationException("Already initialized.");

            // Makes relative paths resolve against the main assembly's folder rather than the
            // launch directory.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(MainAssembly.Current.Location));

            // Windows
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                WindowsServiceHelper.Initialize(_appSettings);
            }

            FileServer.Initialize(_appSettings);

            // One snapshot feeds both directory checks and the minimum activity date logged in the
            // finally block.
            IGlobalAppSettingsSnapshot settings = _appSettings.GetSnapshot();
            EnsureDirectoryExists(settings.DataDir());
            EnsureDirectoryExists(settings.LogsDir());

            try
            {
                Console.WriteLine(@"ManicTime Server " + SystemInfo.Current.ApplicationVersionString + @" started.");

                StorageConfigurationStartupService.DefaultProviderName = "SQLite";
                ScreenshotStorageConfigurationService.DefaultProviderName = "LocalDisk";

                _serviceProvider = AutofacConfiguratorFactory.Create(_appSettings, startupArguments).Configure();
                _webHost = _serviceProvider.GetRequiredService<IWebHost>();
                _webHost.Initialize<TStartup>(additionalControllerAssemblies, _fileLoggerWriter);

                // Returns the URL only when start is true and Start reports success, otherwise
                // null. For example, start=false yields null without calling Start.
                return start && _webHost.Start() ? _webHost.Url : null;
            }
            finally
            {
                // Runs even when container setup throws, so these environment details reach the
                // log before the exception propagates.
                ApplicationLog.WriteInfo("Interactive: " + Environment.UserInteractive);
                ApplicationLog.WriteInfo("Host environment type: " + HostEnvironment.Type);

                DateTime? minActivityDate = settings.MinActivityDate();
                if (minActivityDate.HasValue)
                {
                    ApplicationLog.WriteInfo("Minimum activity date: {0}",
                        minActivityDate.Value.ToString(
                            "yyyy-MM-dd", 
                            CultureInfo.InvariantCulture));
                }
            }
        }

        public void Shutdown()
        {
            ApplicationLog.WriteInfo(new ApplicationStopLogEntry());
        }

        /// <summary>
        /// CreateDirectory also creates any missing parent folders.
        /// </summary>
        private static void EnsureDirectoryExists(string dir)
        {
            if (!Directory.Exists(dir))
            {
                Console.WriteLine(@"Creating directory: {0}", dir);
                Directory.CreateDirectory(dir);
            }
        }
    }

}
