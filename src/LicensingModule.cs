/*
 * Registers the license provider, the key resolver as ILicenseDetailsFactory, the status provider
 * and the writer with Autofac, each as a single shared instance.
 */
using Autofac;

internal class LicensingModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<FileLicenseProvider>().SingleInstance();
        builder.RegisterType<LicenseKeyResolver>().As<ILicenseDetailsFactory>().SingleInstance();
        builder.RegisterType<LicenseStatusProvider>().SingleInstance();
        builder.RegisterType<LicenseWriter>().SingleInstance();
    }
}
