using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.EntityFramework;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService
{
	readonly Func<DatabaseContext> _databaseContextFactory = databaseContextFactory;

	ServerLicenseService _serverLicenseService => new(_licenseReader);

	/// <summary>
	/// The licence's user limit with the licence it comes from; both are null without a licence.
	/// </summary>
	(FastLicenseKeyCheck, ReportRequest) _fastLicenseKeyCheckTask =>
		_licenseReader.GetLicense() is { } license ? (new(license.Options.MaxUsers), license) : (null, null);

	Task<ServerUser> GetAsync(int userId, CancellationToken cancellationToken) => _userDatabase.GetAsync(userId, cancellationToken);

	/// <summary>
	/// Saves a new user from a source's details, archived when the licence's user limit is reached,
	/// and gives them the member role. Details the stored user has no place for are not kept.
	/// </summary>
	async Task<ServerUser> CreateAsync(string userType, string userKey, string name, string username, string password,
		bool isDisabled, string email, object preferredChart, int? messageTemplateId, object summary,
		object preferredGrouping, object preferredTheme, object allowedOperations, object allowedReportsOperations,
		CancellationToken cancellationToken)
	{
		var user = ServerUser.CreateNew(userType, userKey, username, name, email);
		if (!string.IsNullOrEmpty(password))
			user = user.ResetPasswordHard(_passwordHasher.HashPassword(password), TripleDesCipher.Encrypt(_tokenGenerator.Generate()), TripleDesCipher.Encrypt(_tokenGenerator.Generate()));
		if (isDisabled)
			user = user.Deactivate();
		if (!await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false))
			user = user.Archive();

		user = await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
		await _serverRoleDatabase.AssignUserToUnassignedMemberServerRoleAsync(user, cancellationToken).ConfigureAwait(false);
		return user;
	}

	/// <summary>
	/// Records when the warning about users over the licence limit was last seen.
	/// </summary>
	async Task UpdateFreeUserExceedingLicenseLimitWarningViewTimestampAsync(CancellationToken cancellationToken)
	{
		using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
		updater.Set("FreeUserExceedingLicenseLimitWarningViewTimestamp", _timeProvider.GetUtcNow());
		await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
	}
}

/// <summary>
/// The licence limits the user service reads, all from the one licence reader. Without a licence
/// each is the strictest that the code's own defaults give.
/// </summary>
class ServerLicenseService(LicenseStatusProvider licenseReader)
{
	/// <summary>
	/// The number of users the licence allows; 1 without a licence or a seat count.
	/// </summary>
	public RequestsPerTimeframe GetRequestsPerTimeframe() => new(licenseReader.GetLicense()?.Options.MaxUsers ?? 1);

	/// <summary>
	/// No licence field grants overtime days, so none are granted.
	/// </summary>
	public int GetOvertimeDaysLimit() => 0;

	/// <summary>
	/// No device versions are tracked here, so no device counts as old.
	/// </summary>
	public Task<int> GetOldDevicesAsync(CancellationToken cancellationToken) => Task.FromResult(0);

	public bool IsTimelineAllowed(int activeUserCount) => activeUserCount <= GetRequestsPerTimeframe().Password;
}

record RequestsPerTimeframe(int Password);

record FastLicenseKeyCheck(int? UsersLimit);
