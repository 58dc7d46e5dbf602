using System.Net.Mail;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A local user as a request gives it: the user name (an email address) is the key, in lower case.
/// </summary>
public record ManicTimeUser(string Username, string DisplayName, string Password, string Token, string CookieSecret,
	string LockSecret, string PasswordResetSecret) : IUserSource
{
	public string UserType => "ManicTime";
	public string UserKey => Username?.ToLower();
	public DomainUserSourceType SourceType => DomainUserSourceType.Local;
	public DateTime? PasswordResetDate { get; init; }

	public bool ValidateEmail() => MailAddress.TryCreate(Username, out _);
}

/// <summary>A directory account known only by its user name, for lookups.</summary>
public class UserSourceWithoutIDAndDisplayName(string username) : IUserSource
{
	public string UserType => "Windows";
	public string UserKey => null;
	public string Username => username;
	public DomainUserSourceType SourceType => DomainUserSourceType.ExternalUserSource;
}
