using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Configuration;

public interface IGlobalAppSettings
{
    IGlobalAppSettingsSnapshot GetSnapshot();
}
