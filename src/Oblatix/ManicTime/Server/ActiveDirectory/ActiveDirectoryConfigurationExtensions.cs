using Autofac;

namespace Oblatix.ManicTime.Server.ActiveDirectory;

public static class ActiveDirectoryConfigurationExtensions
{
    public static ContainerBuilder RegisterActiveDirectory(this ContainerBuilder builder)
    {
        // ActiveDirectoryApi is only intended to be used in Windows
        // ManicTimeServer.dll can only be successfully loaded on Linux if we don't reference directory service stuff
        // made for Windows
        if (OperatingSystem.IsWindows())
        {
            // Registered only on Windows, so on other hosts this method adds no
            // IActiveDirectoryApi to the container.
            builder
                .RegisterType<WindowsActiveDirectoryApi>()
                .As<IActiveDirectoryApi>()
                .SingleInstance();
        }

        return builder;
    }
}
