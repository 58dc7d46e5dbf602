using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// What the current user may do with one user, given the server's authentication type and whether
/// the licence's user limit leaves room for more users.
/// </summary>
public class UserAllowedOperationsBuilder(string authenticationType, int currentUserId, bool canUsersBeManaged)
{
	public IEnumerable<ServerUserOperation> GetAllowedOperations(ServerUser user)
	{
		yield return ServerUserOperation.VIEW_DETAILS;
		// Passwords are kept by the server only with its own (local) authentication.
		var hasLocalPassword = authenticationType == "ManicTime";

		if (user.UserId == currentUserId)
		{
			yield return ServerUserOperation.EDIT_SETTINGS;
			yield return ServerUserOperation.LOG_OUT;
			if (hasLocalPassword)
				yield return ServerUserOperation.CHANGE_PASSWORD;
			yield break;
		}

		// Only the first administrator manages full administrators.
		if (currentUserId != WebserverConstants.FirstAdminId && user.IsAdministrator == UserRole.FullAdministration)
			yield break;

		if (user.Deleted)
		{
			// Bringing a user back takes a place under the licence's user limit.
			if (canUsersBeManaged)
				yield return ServerUserOperation.REACTIVATE;
			yield break;
		}

		yield return ServerUserOperation.EDIT_USER_DETAILS;
		yield return user.IsAdministrator == UserRole.NotAdministrator ? ServerUserOperation.MAKE_ADMIN : ServerUserOperation.REVOKE_ADMIN;
		yield return ServerUserOperation.DEACTIVATE;
		yield return ServerUserOperation.DELETE;
		if (hasLocalPassword)
		{
			yield return ServerUserOperation.RESET_PASSWORD;
			yield return ServerUserOperation.RESET_PASSWORD_HARD;
		}
	}
}

/// <summary>
/// The allowed operations of many users, each by the same single-user rules.
/// </summary>
public class UsersAllowedOperationsBuilder(UserAllowedOperationsBuilder allowedOperationsBuilder)
{
	public IEnumerable<ServerUserOperation> GetAllowedOperations(ServerUser user) => allowedOperationsBuilder.GetAllowedOperations(user);

	public IReadOnlySet<ServerUserOperation> Build(ServerUser user) => GetAllowedOperations(user).ToHashSet();
}
