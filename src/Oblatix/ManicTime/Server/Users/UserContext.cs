using Autofac;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// The user an operation runs for; only the user's id is read from it.
/// </summary>
public class UserContext
{
	public UserContext()
	{
	}

	public UserContext(ServerUser user, AuthorizationToken authorizationToken, SettingsScope settingsScope)
	{
		UserId = user.UserId;
	}

	public int UserId { get; init; }
}

/// <summary>
/// The server itself, acting for no user.
/// </summary>
public class SystemUserContext : UserContext
{
	public static SystemUserContext Instance { get; } = new();
}

public static class GetOrCreateUserContext
{
	/// <summary>
	/// The context of the signed-in user of the given HTTP context, or of the current request when
	/// none is given. Without a signed-in user it is an empty context if that is allowed.
	/// </summary>
	public static UserContext CreateNewContextFromHttpContext(bool allowAnonymous, HttpContext httpContext)
	{
		var services = (httpContext ?? new HttpContextAccessor().HttpContext).RequestServices;
		var user = services.GetRequiredService<IUserAccessor>().User;
		if (user == null)
			return allowAnonymous ? new UserContext() : throw new InvalidOperationException("The request has no signed-in user.");
		return new UserContext { UserId = user.UserId };
	}
}

/// <summary>
/// A child lifetime scope of the container that carries a user context.
/// </summary>
public interface IUserContextScope : IDisposable, IAsyncDisposable
{
	ILifetimeScope LifetimeScope { get; }

	UserContext UserContext { get; }
}

public interface IUserContextScopeFactory
{
	IUserContextScope Create(UserContext userContext);

	IUserContextScope FromUserId(int userId);

	IUserContextScope CreateForTenantOrVendorScope(string tenantName);

	IUserContextScope GetCurrentOrThrow();
}

public class UserContextScopeFactory(ILifetimeScope lifetimeScope, IUserAccessor userAccessor)
	: IUserContextScopeFactory
{
	public IUserContextScope Create(UserContext userContext) =>
		new UserContextScope(lifetimeScope.BeginLifetimeScope(builder => builder.RegisterInstance(userContext)), userContext);

	public IUserContextScope FromUserId(int userId) => Create(new UserContext { UserId = userId });

	/// <summary>
	/// One database serves every tenant here, so a tenant's or the vendor's scope is the system's.
	/// </summary>
	public IUserContextScope CreateForTenantOrVendorScope(string tenantName) => Create(SystemUserContext.Instance);

	/// <summary>
	/// The context of the scope this factory belongs to, else that of the signed-in user.
	/// </summary>
	public IUserContextScope GetCurrentOrThrow() =>
		new UserContextScope(lifetimeScope, lifetimeScope.ResolveOptional<UserContext>()
			?? (userAccessor.User is { } user
				? new UserContext { UserId = user.UserId }
				: throw new InvalidOperationException("There is no current user context.")), ownsLifetimeScope: false);

	sealed class UserContextScope(ILifetimeScope lifetimeScope, UserContext userContext, bool ownsLifetimeScope = true) : IUserContextScope
	{
		public ILifetimeScope LifetimeScope => lifetimeScope;

		public UserContext UserContext => userContext;

		public void Dispose()
		{
			if (ownsLifetimeScope)
				lifetimeScope.Dispose();
		}

		public ValueTask DisposeAsync() => ownsLifetimeScope ? lifetimeScope.DisposeAsync() : ValueTask.CompletedTask;
	}
}

public interface ICurrentHttpContextFactory
{
	Task ClearCacheInResponseAsync();
}

/// <summary>
/// Asks the browser of the current request, if there is one, to drop what it has cached.
/// </summary>
public class CurrentHttpContextFactory : ICurrentHttpContextFactory
{
	public Task ClearCacheInResponseAsync()
	{
		if (new HttpContextAccessor().HttpContext is { } httpContext)
			httpContext.Response.Headers["Clear-Site-Data"] = "\"cache\"";
		return Task.CompletedTask;
	}
}
