using System.Reflection;
using Oblatix.ManicTime.Server.Web.Logging;

namespace Server.Shell
{
    /// <summary>
    /// The application's ASP.NET host; not the framework type of the same name.
    /// </summary>
    public interface IWebHost
    {
        string Url { get; }
        void Initialize<TStartup>(Assembly[] additionalControllerAssemblies, FileLoggerWriter fileLoggerWriter) where TStartup : class;
        bool Start();
        void Stop(string reason);
    }
}
