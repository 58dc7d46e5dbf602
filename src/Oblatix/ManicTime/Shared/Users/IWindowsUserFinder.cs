using Oblatix.ManicTime.Server.Users;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>Looks Windows accounts up in the machine's and the domain's directory (Windows only).</summary>
public interface IWindowsUserFinder
{
	WindowsUser Find(string username);
	WindowsUser FindBySecurityId(string securityIdentifier);
	(bool, IWindowsUser, string) TryGetUserInfo(ServerUser user);
	bool TryGetUserInfo(IUserSource user, out IWindowsUser windowsUser, out string error);
	Task UpdateEmailsToOtherUserInternalProfilesAsync(string username, string oldUsername, CancellationToken cancellationToken);
}

/// <summary>A directory account's names and email.</summary>
public interface IWindowsUser
{
	string DisplayName { get; }
	string Email { get; }
	string FirstName { get; }
	string LastName { get; }
}

public record DirectoryUser(string DisplayName, string Email, string FirstName, string LastName) : IWindowsUser;
