using Autofac;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines
{
	public class MyTimelinesModule : Module
	{
		/// <summary>
		/// One instance per lifetime scope, so each request gets its own service and dependencies.
		/// </summary>
		protected override void Load(ContainerBuilder builder)
		{
			builder.RegisterType<MyTimelinesControllerService>().InstancePerLifetimeScope();
		}
	}
}
