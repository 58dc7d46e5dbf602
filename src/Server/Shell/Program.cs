/*
 * Starts the server from the command line or as a Windows service. It parses the arguments,
 * chooses the console format, loads the deployment's strings and cipher key material, then builds
 * settings, the file log and the WebHostController. A non-interactive Windows process hands the
 * controller to the service runner; otherwise it runs until SIGINT or SIGTERM. Shutdown is called
 * after either path.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Oblatix.ManicTime.Os;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Web.Logging;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Logging;

namespace Server.Shell
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Started before anything else, so the controller's elapsed time also covers argument
            // parsing, settings loading and log setup.
            var appTime = Stopwatch.StartNew();
            var arguments = ServerStartupArguments.Parse(args);
            if (arguments.JsonConsoleOutput)
                ConsoleWriter.Output = new JsonSerializedConsoleWriterOutput();

            // Relative settings values resolve against the program folder, as WebHostController does.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(MainAssembly.Current.Location));

            // The cipher key material is served from the deployment's own id file beside the settings.
            LocalizedStrings.Load(Path.Combine(Path.GetDirectoryName(arguments.SettingsFilePath), "LocalizedStrings.json"));
            // A missing key id only writes an error to the console; start-up continues.
            try
            {
                KeyMaterialLoader.ApplyTripleDesKey();
                KeyMaterialLoader.ApplyTripleDesIv();
            }
            catch (KeyNotFoundException e)
            {
                ConsoleWriter.Error("Cipher key material not supplied: " + e.Message);
            }

            var settings = new GlobalAppSettings(arguments.SettingsFilePath);
            // The file logger is made before ApplicationLog is initialized, so every later log
            // entry reaches the logs folder named in the settings.
            var fileLoggerWriter = new FileLoggerWriter(settings.GetSnapshot().LogsDir());
            ApplicationLog.Initialize(fileLoggerWriter);
            var controller = new WebHostController(settings, fileLoggerWriter, () => appTime.Elapsed)
            {
                StartupArguments = arguments
            };

            // A non-interactive Windows process is taken as run by the service control manager;
            // ServiceBase.Run blocks until the service stops.
            if (OperatingSystem.IsWindows() && !Environment.UserInteractive)
            {
                ServiceBase.Run(new WebHostService(controller));
            }
            else
            {
                // Ctrl+C, or a termination request, stops the server in order.
                using var stop = new CancellationTokenSource();
                void OnSignal(PosixSignalContext context)
                {
                    // Cancelling the signal keeps the runtime from ending the process, so the
                    // finally block and Shutdown still run.
                    context.Cancel = true;
                    stop.Cancel();
                }
                using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, OnSignal);
                using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnSignal);
                try
                {
                    controller.Start(stop.Token);
                    // Blocks until a signal cancels the token, or returns at once if the start
                    // itself was cancelled.
                    stop.Token.WaitHandle.WaitOne();
                }
                finally
                {
                    // A failed start still stops what did start and writes the stopped line.
                    controller.Stop("Ctrl+C");
                }
            }

            controller.Shutdown();
        }
    }
}
