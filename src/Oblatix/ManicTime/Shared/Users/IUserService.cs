namespace Oblatix.ManicTime.Shared.Users;

public interface IUserService
{
	Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(
		IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default);
}

/// <summary>
/// What the current user may do with another user.
/// </summary>
public enum ServerUserOperation
{
	VIEW_DETAILS,
	OPEN_ACTIVITY_TIMELINE,
	CONNECT_TO_DEVICE,
	DEVICE_OUTDATED,
	OPEN_TIMELINE,
	EDIT_TIMELINE,
	CHANGE_PASSWORD,
	EDIT_SETTINGS,
	PAUSE_LICENSE_CONTROL,
	MAKE_ADMIN,
	LOG_OUT,
	END_SESSION,
	CREATE_BACKUP,
	REVOKE_OVERTIME,
	GRANT_OVERTIME,
	DEACTIVATE,
	RESET_PASSWORD,
	RESET_PASSWORD_HARD,
	REVOKE_ADMIN,
	EDIT_USER_DETAILS,
	REACTIVATE,
	PURGE,
	CREATE_INVITATION,
	MANAGE_EXISTING_ACTIVITIES,
	PLATFORM_UPDATE,
	LOAD_CSV,
	DELETE
}

public enum GetOrCreateUserResultType
{
	UserAlreadyExist,
	UserCreated,
	ActualUserAlreadyExist
}

public record GetOrCreateUserResult(ServerUser User, GetOrCreateUserResultType ResultType)
{
	/// <summary>
	/// The source's type is not kept; the result type tells whether the user was created.
	/// </summary>
	public GetOrCreateUserResult(Type sourceType, ServerUser user, bool created)
		: this(user, created ? GetOrCreateUserResultType.UserCreated : GetOrCreateUserResultType.UserAlreadyExist)
	{
	}
}

public class UserNotFoundException() : Exception("User not found.");
