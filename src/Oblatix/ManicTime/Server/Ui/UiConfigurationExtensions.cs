/*
 * Adds the UI request authentication middleware to the request pipeline and returns the same
 * builder.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Ui;

public static class UiConfigurationExtensions
{
    public static IApplicationBuilder UseUi(this IApplicationBuilder app)
    {        
        return app.UseMiddleware<UiRequestAuthenticationMiddleware>();
    }
}
