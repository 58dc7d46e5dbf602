#nullable disable
using System.ComponentModel.DataAnnotations.Schema;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.EntityFramework;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A stored user. The settable properties are the table's columns; the methods never change this
/// instance but return a changed copy (same Id), which the caller saves.
/// </summary>
public class ServerUser : IUserSource, IService
{
	public int Id { get; set; }
	public int ID => Id;
	public int UserId => Id;
	public string UserType { get; set; }
	public string UserKey { get; set; }
	public string Username { get; set; }
	public string DisplayName { get; set; }
	public string Name => DisplayName;
	public string FirstName { get; set; }
	public string LastName { get; set; }
	public string Email { get; set; }
	public int? EmailConfirmationAttempts { get; set; }
	public bool Deleted { get; set; }
	[NotMapped]
	public bool IsDeleted { get => Deleted; set => Deleted = value; }
	public bool Archived { get; set; }
	public string TenantDbName { get; set; }
	public bool IsPermanent { get; set; }
	public DateTimeOffset? LockedUntil { get; set; }
	public DateTimeOffset? LockTimestamp { get; set; }
	public DateTimeOffset LastTimelineTimestamp { get; set; }
	public string PlatformOrigin { get; set; }
	public IdentityType? IdentityType { get; set; }
	public UserRole IsAdministrator { get; set; }
	public bool Overtime { get; set; }
	/// <summary>Password hash.</summary>
	public string Password { get; set; }
	public string Token { get; set; }
	public string CookieSecret { get; set; }
	/// <summary>Set while the account is locked.</summary>
	public string LockSecret { get; set; }
	public string PasswordResetSecret { get; set; }
	public DateTime? PasswordResetDate { get; set; }
	public string MailError { get; set; }
	public int? MessageTemplateId { get; set; }
	public int? PrimaryTeamId { get; set; }

	/// <summary>"DOMAIN" of a "DOMAIN\name" user name; null when there is no domain part.</summary>
	public string Domain => Username?.IndexOf('\\') is > 0 and var i ? Username[..i] : null;

	public DomainUserSourceType SourceType =>
		UserType == "ManicTime" ? DomainUserSourceType.Local : DomainUserSourceType.ExternalUserSource;

	/// <summary>The account name without the domain part.</summary>
	public string GetSam() => Username[(Username.IndexOf('\\') + 1)..];

	public Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
		Task.FromResult(new UserDetails(DisplayName, Email));

	public static ServerUser CreateNew(string userType, string userKey, string username, string displayName,
		string email = null, string password = null, string token = null, string cookieSecret = null,
		string lockSecret = null, int? emailConfirmationAttempts = null) =>
		new()
		{
			UserType = userType, UserKey = userKey, Username = username, DisplayName = displayName, Email = email,
			Password = password, Token = token, CookieSecret = cookieSecret, LockSecret = lockSecret,
			EmailConfirmationAttempts = emailConfirmationAttempts
		};

	public ServerUser With(Func<ServerUser, ServerUser> change) => change(this);

	public ServerUser WithLockedUntil(DateTimeOffset? lockedUntil) => Copy(u => u.LockedUntil = lockedUntil);

	public ServerUser Update(string username, string displayName, string userKey, string email) =>
		Copy(u => (u.Username, u.DisplayName, u.UserKey, u.Email) = (username, displayName, userKey, email));

	public ServerUser ResetPasswordHard(string password, string token, string cookieSecret) =>
		Copy(u => (u.Password, u.Token, u.CookieSecret) = (password, token, cookieSecret));

	/// <summary>A reset through the reset secret, which it uses up.</summary>
	public ServerUser ResetPassword(string password, string token, string cookieSecret) =>
		ResetPasswordHard(password, token, cookieSecret).RemoveResetPassword();

	public ServerUser ForgetPassword(string passwordResetSecret, DateTime passwordResetDate) =>
		Copy(u => (u.PasswordResetSecret, u.PasswordResetDate) = (passwordResetSecret, passwordResetDate));

	public ServerUser RemoveResetPassword() => Copy(u => (u.PasswordResetSecret, u.PasswordResetDate) = (null, null));

	/// <summary>Over the licence limit: kept, but left out of queries unless they ask for it.</summary>
	public ServerUser Archive() => Copy(u => u.Archived = true);

	/// <summary>Locked out of sign-in by the (encrypted) lock secret.</summary>
	public ServerUser Lock(string lockSecret) => Copy(u => u.LockSecret = lockSecret);

	public ServerUser Delete() => Copy(u => u.Deleted = true);

	/// <summary>Marked deleted, with the time it happened.</summary>
	public ServerUser Deactivate() => Delete().Copy(u => u.LockTimestamp = DateTimeOffset.Now);

	public ServerUser SetMailError(string mailError) => Copy(u => u.MailError = mailError);

	public ServerUser SetPrimaryTeamId(int? primaryTeamId) => Copy(u => u.PrimaryTeamId = primaryTeamId);

	private ServerUser Copy(Action<ServerUser> change)
	{
		var copy = (ServerUser)MemberwiseClone();
		change(copy);
		return copy;
	}
}
