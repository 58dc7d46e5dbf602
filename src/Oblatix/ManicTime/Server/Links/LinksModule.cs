/*
 * Registers Uris with Autofac so requests for IUris resolve to it.
 */
using Autofac;

namespace Oblatix.ManicTime.Server.Links;

public class LinksModule : Module
{
    protected override void Load(ContainerBuilder builder) =>
        builder.RegisterType<Uris>().As<IUris>();
}
