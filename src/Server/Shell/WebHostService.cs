/*
 * Hosts the web server as a Windows service. OnStart runs the controller's start on a thread-pool
 * task so the service callback returns at once. OnStop cancels the shared token, then asks the
 * controller to stop the host.
 */
using System;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Host.WindowsService;
using Oblatix.ManicTime.Shared.Logging;

namespace Server.Shell
{
    [SupportedOSPlatform("windows")]
    public class WebHostService : ServiceBase
    {
        private readonly WebHostController _webHostController;
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        public WebHostService(WebHostController webHostController)
        {
            ServiceName = WindowsServiceHelper.ServiceName;
            _webHostController = webHostController;
        }

        protected override void OnStart(string[] args)
        {
            Task.Run(() =>
            {
                try
                {
                    // Exceptions here occur on the background task, so they are only logged and
                    // the service still counts as started.
                    _webHostController.Start(_cancellationTokenSource.Token);
                }
                catch (Exception x)
                {
                    LogError(x);
                }
            });
        }

        protected override void OnStop()
        {
            try
            {
                // Cancelling first signals a start still in progress before Stop tears the host
                // down.
                _cancellationTokenSource.Cancel();
                _webHostController.Stop("Windows service stop command received");
            }
            catch (Exception x)
            {
                LogError(x);
            }
        }

        private void LogError(Exception x)
        {
            try
            {
                ApplicationLog.WriteError(x);
            }
            catch (Exception)
            {
            }
        }
    }
}
