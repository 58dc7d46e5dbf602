using Oblatix.ManicTime.Shared.Events;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// What a source tells about a user it is about to have created. The preferences are left empty
/// when the source has none.
/// </summary>
public class UserCreationDetails
{
	public string Name { get; init; }
	public string Username { get; init; }
	public string Password { get; init; }
	public bool IsDisabled { get; init; }
	public string Email { get; init; }
	public object PreferredChart { get; init; }
	public object Summary { get; init; }
	public object PreferredGrouping { get; init; }
	public object PreferredTheme { get; init; }
	public object AllowedOperations { get; init; }
	public object AllowedReportsOperations { get; init; }
}

public static class UserSourceExtensions
{
	/// <summary>
	/// A new user's details from the source: its name and e-mail as the source gives them (within ten
	/// seconds), and a local user's chosen password.
	/// </summary>
	public static async Task<UserCreationDetails> UserDetailsFactory(this IUserSource userSource, NotificationSender notificationSender, CancellationToken cancellationToken)
	{
		var details = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false);
		return new UserCreationDetails
		{
			Name = details?.Name ?? (userSource as ManicTimeUser)?.DisplayName ?? userSource.Username,
			Username = userSource.Username,
			Password = (userSource as ManicTimeUser)?.Password,
			Email = details?.Email
		};
	}
}
