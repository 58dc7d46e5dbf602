namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Which users to read. Archived users and users marked as deleted are left out unless asked for.
/// </summary>
public record UserDatabaseQuery
{
	public static UserDatabaseQuery All { get; } = new();

	public int[] UserIds { get; init; }
	public string UserType { get; init; }
	public string UserKey { get; init; }
	public bool IncludeArchived { get; init; }
	public bool IncludeMarkedAsDeleted { get; init; }

	public UserDatabaseQuery WithUserIds(params int[] userIds) => this with { UserIds = userIds };

	public UserDatabaseQuery WithUserId(int userId) => WithUserIds(userId);

	public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey) => this with { UserType = userType, UserKey = userKey };
}
