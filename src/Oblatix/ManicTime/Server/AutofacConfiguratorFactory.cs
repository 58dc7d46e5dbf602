/*
 * Builds the application's single Autofac container and returns it as an IServiceProvider.
 * Settings, start-up arguments, logging, the web host, storage, users, roles, leave, notifications
 * and modules are all registered before one Build call. Lifetimes decide sharing: SingleInstance
 * services exist once per container, while InstancePerLifetimeScope services exist once per scope,
 * so per-scope state such as the authorization token stays in its scope. Database helpers take
 * Func<DatabaseContext> and open their own contexts. The container also registers itself, so code
 * can resolve it.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.ActiveDirectory;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Server.CodeGenerators;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.Configuration;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.EntityFramework;
using Oblatix.ManicTime.Shared.Screenshots;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Storage;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.RepositoryContext;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Server.UiHandlers.AuthenticationAndAuthorization;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared.Events;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Microsoft.Extensions.Logging;
using Server.Shell;

namespace Oblatix.ManicTime.Server;

public static class AutofacConfiguratorFactory
{
    /// <summary>
    /// This only captures the inputs. Nothing is registered until Configure runs.
    /// </summary>
    public static AutofacConfigurator Create(GlobalAppSettings settings, ServerStartupArguments arguments) =>
        new(settings, arguments);
}

/// <summary>
/// The composition root: one container for the application; the web host's services live in a
/// child scope of it.
/// </summary>
public class AutofacConfigurator(GlobalAppSettings settings, ServerStartupArguments arguments)
{
    /// <summary>
    /// This must be called once. Each call builds a new, separate container.
    /// </summary>
    public IServiceProvider Configure()
    {
        var builder = new ContainerBuilder();

        builder.RegisterInstance(settings);
        // With no lifetime given, each resolution takes a new snapshot of the settings as they are
        // at that moment.
        builder.Register(_ => settings.GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
        builder.RegisterInstance(arguments);
        builder.RegisterInstance(TimeProvider.System);
        // One logger factory, built with no providers and a minimum level of Information. Each
        // ILogger<T> below is a Logger<T> created from it.
        builder.RegisterInstance(new LoggerFactory([], new LoggerFilterOptions { MinLevel = LogLevel.Information }))
            .As<ILoggerFactory>();
        builder.RegisterGeneric(typeof(Logger<>)).As(typeof(ILogger<>));
        builder.RegisterType<WebHost>().As<global::Server.Shell.IWebHost>().SingleInstance();
        builder.RegisterType<FileXmlRepository>().SingleInstance();
        builder.RegisterType<UrlHelper>().InstancePerLifetimeScope();
        builder.RegisterModule<LinksModule>();
        builder.RegisterActiveDirectory();
        // The token is per scope, so each lifetime scope starts with NotSet until something sets
        // it.
        builder.RegisterType<AuthorizationTokenAccessor>().As<IAuthorizationTokenAccessor>().InstancePerLifetimeScope();
        builder.RegisterType<UserAccessor>().As<IUserAccessor>().InstancePerLifetimeScope();
        builder.RegisterType<PasswordHasher>().SingleInstance();
        builder.RegisterType<TokenGenerator>().SingleInstance();
        // The container does not dispose these contexts. The databases that take
        // Func<DatabaseContext> dispose each one they open with await using.
        builder.RegisterType<DatabaseContext>().ExternallyOwned();
        builder.RegisterType<UserDatabase>().As<IUserDatabase>().SingleInstance();
        builder.RegisterType<StartupServiceController>().SingleInstance();
        // Start-up services run in this order: the schema first, then what uses it.
        builder.RegisterType<StorageConfigurationStartupService>().As<IStartupService>().SingleInstance();
        builder.RegisterType<ScreenshotStorageConfigurationService>().As<IStartupService>().SingleInstance();
        // This is registered after storage, so it checks for existing users only once storage is
        // configured.
        builder.RegisterType<FirstAdministratorStartupService>().As<IStartupService>().SingleInstance();

        builder.RegisterModule<MyTimelinesModule>();

        builder.RegisterModule<LicensingModule>();

        // Each scope gets a provider over that same scope, so services resolved through it follow
        // the scope's lifetimes. ExternallyOwned keeps scope disposal from disposing the wrapper.
        builder.Register(c => new AutofacServiceProvider(c.Resolve<ILifetimeScope>())).As<IServiceProvider>().InstancePerLifetimeScope().ExternallyOwned();
        // Resolving either the class or the interface gives the same instance within a scope.
        builder.RegisterType<UserService>().AsSelf().As<IUserService>().InstancePerLifetimeScope();
        builder.RegisterType<VisibleUsersChecker>().InstancePerLifetimeScope();
        builder.RegisterType<TeamMembersChecker>().InstancePerLifetimeScope();
        builder.RegisterType<WindowsUserFinder>().As<IWindowsUserFinder>().SingleInstance();
        builder.RegisterType<UserContextScopeFactory>().As<IUserContextScopeFactory>().InstancePerLifetimeScope();
        builder.RegisterType<CurrentHttpContextFactory>().As<ICurrentHttpContextFactory>().SingleInstance();
        builder.RegisterType<ServerRoleDatabase>().SingleInstance();
        builder.RegisterType<TeamDatabase>().SingleInstance();
        builder.RegisterType<LeaveService>().SingleInstance();
        builder.RegisterType<LeaveTypeDatabase>().SingleInstance();
        builder.RegisterType<AnnualLeaveDatabase>().SingleInstance();
        builder.RegisterType<TagCombinationListDatabase>().SingleInstance();
        builder.RegisterType<AssignmentUpdaterFactory>().SingleInstance();
        // One NotificationService instance serves all three service types.
        builder.RegisterType<NotificationService>().AsSelf().As<IUserAccountService>().As<IEmailAccountService>().SingleInstance();
        builder.RegisterType<ScreenshotsDiagnosticsService>().SingleInstance();
        builder.RegisterType<MultitenancySettings>().As<IMultitenancySettings>().SingleInstance();
        builder.RegisterType<MultitenancyDatabase>().As<IMultitenancyDatabase>().SingleInstance();
        builder.RegisterType<Locker>().As<ILocker>().SingleInstance();
        builder.RegisterType<NotificationSender>().SingleInstance();
        builder.RegisterType<IpAddressRangeResolver>().As<IIpAddressRangeResolver>().SingleInstance();
        builder.RegisterType<CultureProvider>().As<ICultureProvider>().SingleInstance();
        builder.RegisterType<StatisticsProvider>().SingleInstance();

        // The lambda captures this variable and reads it only when IContainer is resolved. That
        // cannot happen before Build assigns it.
        IContainer container = null;
        // ExternallyOwned stops the container from disposing itself through its own registration.
        builder.Register(_ => container).ExternallyOwned();
        container = builder.Build();
        // The returned provider resolves from the root container.
        return new AutofacServiceProvider(container);
    }
}
