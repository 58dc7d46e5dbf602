/*
 * Configures the ASP.NET side of the host. The settings snapshot is resolved from the Autofac
 * container once and then read by both methods. ConfigureServices registers controllers, the
 * container-backed key repository, telemetry sampling and the authentication scheme. Configure
 * builds the pipeline, with a logging and error-mapping middleware placed before everything else.
 */
using Autofac;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Server.Logging;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

namespace Server.Shell
{
    public class Startup(IContainer container)
    {
        private readonly IGlobalAppSettingsSnapshot _settings = container.Resolve<IGlobalAppSettingsSnapshot>();

        public void ConfigureServices(IServiceCollection services)
        {
            services.AddControllers().AddNewtonsoftJson();
            services.AddHttpContextAccessor();
            services.AddAutofacKeyRepository(container);
            // No connection string is configured, so no telemetry leaves the machine. The package's
            // adaptive sampling is off: ConfigureAppInsights samples by the settings.
            services.AddApplicationInsightsTelemetry(options => options.EnableAdaptiveSampling = false);
            // Options.Create wraps the sampling values from the settings so that they can be
            // injected as IOptions.
            services.AddSingleton(Options.Create(_settings.AppInsightsSampling()));
            // The scheme is both the default and the only one registered, with no extra option
            // setup.
            services.AddAuthentication(ManicTimeAuthenticationModule.SchemeName)
                .AddScheme<AuthenticationSchemeOptions, ManicTimeAuthenticationModule>(ManicTimeAuthenticationModule.SchemeName, null);
            services.AddAuthorization();
        }

        public void Configure(IApplicationBuilder app, ILogger<RequestMatcher> logger)
        {
            var requestMatcher = RequestMatcher.Create(() => logger.IsEnabled(LogLevel.Debug), _settings.RequestLogging(), logger);
            // Placed first so it wraps every later stage: an UnauthorizedAccessException thrown
            // anywhere downstream becomes a 403 response.
            app.Use(async (context, next) =>
            {
                // Requests the matcher selects for detailed logging are written to the log.
                if (requestMatcher.IsMatch(context))
                    logger.LogInformation("Request {method} {path}", context.Request.Method, context.Request.Path);
                try
                {
                    await next(context);
                }
                catch (UnauthorizedAccessException)
                {
                    context.Response.StatusCode = StatusCodes.Status403Forbidden;
                }
            });
            app.ConfigureAppInsights();
            // Routing comes before authentication so the endpoint is known; UseUi runs once the
            // user is authenticated and before endpoint authorization is applied.
            app.UseRouting();
            app.UseAuthentication();
            app.UseUi();
            app.UseAuthorization();
            app.UseEndpoints(endpoints => endpoints.MapControllers());
        }
    }
}
