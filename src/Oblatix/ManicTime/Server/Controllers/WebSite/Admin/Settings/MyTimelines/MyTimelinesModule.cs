/*
 * Registers with Autofac the services that the timeline merge needs, most with one instance per
 * lifetime scope, while TimelineLockService gets one instance for the whole container.
 */
using Autofac;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines
{
	public class MyTimelinesModule : Module
	{
		protected override void Load(ContainerBuilder builder)
		{
			builder.RegisterType<MyTimelinesControllerService>().InstancePerLifetimeScope();
			// ITimelineService resolves to TimelineService, the type MyTimelinesControllerService
			// receives in its constructor.
			builder.RegisterType<TimelineService>().As<ITimelineService>().InstancePerLifetimeScope();
			builder.RegisterType<ServerTagTimelineService>().InstancePerLifetimeScope();
			builder.RegisterType<TagImportService>().InstancePerLifetimeScope();
			builder.RegisterType<ErrorHelper>().InstancePerLifetimeScope();
			// The locks must be shared by every request.
			builder.RegisterType<TimelineLockService>().SingleInstance();
		}
	}
}
