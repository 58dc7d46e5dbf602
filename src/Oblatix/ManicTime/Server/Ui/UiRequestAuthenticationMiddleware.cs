using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Ui;

/// <summary>
/// Makes the signed-in user the request's current user; an administrator's token allows every
/// operation, any other user's none.
/// </summary>
public class UiRequestAuthenticationMiddleware(RequestDelegate next)
{
    public Task InvokeAsync(HttpContext context, IUserAccessor userAccessor, IAuthorizationTokenAccessor tokenAccessor)
    {
        if (context.Items[typeof(ServerUser)] is ServerUser user)
        {
            userAccessor.User = user;
            tokenAccessor.Token = user.IsAdministrator == UserRole.FullAdministration
                ? AuthorizationToken.All
                : AuthorizationToken.NotSet;
        }

        return next(context);
    }
}
