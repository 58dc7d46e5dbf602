using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Web;

public static class FileServer
{
    /// <summary>
    /// This server serves no files from disk, so there is nothing to set up.
    /// </summary>
    public static void Initialize(GlobalAppSettings settings)
    {
    }
}
