/*
 * Manages server users: soft deletion with cleanup of team, server-role and per-tenant
 * notification references, syncing display names and email accounts from Active Directory,
 * renaming domain-prefixed duplicate usernames, getting or creating users, and unlocking users
 * locked by license limits. Many steps resolve services from a child scope built by the user
 * context scope factory for the system context, a specific user or a tenant, so that work runs
 * under that context. Deletion flags one user and then sweeps every deleted user. Get-or-create
 * checks the local database, then the multitenant account database, then takes a keyed lock and
 * checks again before creating.
 */
using Autofac;
using Oblatix.ManicTime.Server.CodeGenerators;
using Oblatix.ManicTime.Server.Configuration;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Models;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.RepositoryContext;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.UiHandlers.AuthenticationAndAuthorization;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.EntityFramework;
using Oblatix.ManicTime.Shared.Events;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using System.Runtime.Versioning;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService(
	IUserDatabase userDatabase,
	ServerRoleDatabase serverRoleDatabase,
	TeamDatabase teamDatabase,
	LeaveService leaveService,
	LeaveTypeDatabase leaveTypeDatabase,
	IWindowsUserFinder windowsUserFinder,
	ITimelineService timelineService,
	PasswordHasher passwordHasher,
	ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
	GlobalAppSettings globalAppSettings,
	ILogger<UserService> logger,
	TokenGenerator tokenGenerator,
	IUserContextScopeFactory userContextScopeFactory,
	IMultitenancySettings multitenancySettings,
	NotificationService notificationService,
	IServiceProvider serviceProvider,
	TagCombinationListDatabase tagCombinationListDatabase,
	AnnualLeaveDatabase annualLeaveDatabase,
	AssignmentUpdaterFactory assignmentUpdaterFactory,
	Func<DatabaseContext> databaseContextFactory,
	ILocker db1Locker,
	NotificationSender notificationSender,
	IIpAddressRangeResolver ipAddressRangeResolver,
	ICultureProvider cultureProvider,
	StatisticsProvider statisticsProvider,
	TimeProvider timeProvider)
	: IUserService
{
	public bool CanEditUsers => true;

	/// <summary>
	/// Static, so it is shared by every instance. GetOrCreateUserAsync keys it by username under
	/// multitenancy and by the empty string otherwise, so without multitenancy all external-source
	/// creations wait on one key.
	/// </summary>
	static readonly AsyncLockWithKey _getOrCreateUserLock = new(true);
	readonly IUserDatabase _userDatabase = userDatabase;
	readonly ServerRoleDatabase _serverRoleDatabase = serverRoleDatabase;
	readonly TeamDatabase _teamDatabase = teamDatabase;
	readonly LeaveService _leaveService = leaveService;
	readonly LeaveTypeDatabase _leaveTypeDatabase = leaveTypeDatabase;
	readonly IWindowsUserFinder _windowsUserFinder = windowsUserFinder;
	readonly ITimelineService _timelineService = timelineService;
	readonly PasswordHasher _passwordHasher = passwordHasher;
	readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
	readonly GlobalAppSettings _globalAppSettings = globalAppSettings;
	readonly ILogger<UserService> _logger = logger;
	readonly TokenGenerator _tokenGenerator = tokenGenerator;
	readonly IUserContextScopeFactory _userContextScopeFactory = userContextScopeFactory;
	readonly IMultitenancySettings _multitenancySettings = multitenancySettings;
	readonly NotificationService _notificationService = notificationService;
	readonly TagCombinationListDatabase _tagCombinationListDatabase = tagCombinationListDatabase;
	readonly AnnualLeaveDatabase _annualLeaveDatabase = annualLeaveDatabase;
	readonly AssignmentUpdaterFactory _assignmentUpdaterFactory = assignmentUpdaterFactory;
	readonly TimeProvider _timeProvider = timeProvider;

	/// <summary>
	/// Resolved once at construction from the service provider, so this instance keeps the same
	/// provider for its lifetime.
	/// </summary>
	readonly LicenseStatusProvider _licenseReader = serviceProvider.GetRequiredService<LicenseStatusProvider>();

	/// <summary>
	/// Soft delete. A user who is already deleted returns at once, which skips both the reference
	/// sweep and the cache clearing.
	/// </summary>
	public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
	{
		var user = await _userDatabase.GetAsync(userId, cancellationToken);

		if (user.IsDeleted)
		{
			return;
		}

        user.IsDeleted = true;
        user.EmailConfirmationAttempts = null;

        // The returned entity replaces the local one, so later code sees the stored state.
        user = await _userDatabase.UpdateAsync(user, cancellationToken);
		// The sweep covers all deleted users, not only this one, so references left behind by
		// earlier deletions are removed here as well.
		await RemoveAllDeletedUserReferencesAsync(cancellationToken);

		// A failure while clearing the cache is only logged. The deletion is already saved and is
		// not rolled back.
		try
		{
			//Because SPA doesn't support DI resolved in views. Cache is registered as part of services that needs to be
			//cleared after user delete operation. Cache in specific scope won't be cleared if user is deleted in other scope than user scope, so clear whole cache
			using var scope = _userContextScopeFactory.Create(SystemUserContext.Instance);
			var currentHttpContextFactory = scope.LifetimeScope.Resolve<ICurrentHttpContextFactory>();
			await currentHttpContextFactory.ClearCacheInResponseAsync().ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to clear user cache");
		}
	}

	/// <summary>
	/// Loads all users and all email accounts once. For each deleted user it removes team
	/// memberships and server roles. Under multitenancy it also removes the user's ID from the
	/// recipient lists of that tenant's notification-enabled email accounts. Deleted users cleaned
	/// by earlier calls are visited again on every call.
	/// </summary>
	public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
	{
		var users = await _userDatabase.GetAllAsync(cancellationToken);
		var emailAccounts = await _notificationService.GetEmailAccountListAsync(cancellationToken);
		
		foreach (var user in users)
		{
			if (!user.IsDeleted)
			{
				continue;
			}

			var userTeams = await _teamDatabase.GetTeamsFromUserAsync(user.ID, cancellationToken);

			foreach (var team in userTeams)
			{
				await _teamDatabase.RemoveUserFromTeamAsync(team.ID, user.ID, cancellationToken);
			}

			var userServerRoles = await _serverRoleDatabase.GetServerRolesFromUserAsync(user.ID, cancellationToken);

			foreach (var serverRole in userServerRoles)
			{
				await _serverRoleDatabase.RemoveUserFromServerRole(serverRole.ID, user.ID, cancellationToken);
			}

			// Without multitenancy, email notification accounts are not touched.
			if (_multitenancySettings.IsMultitenancyEnabled)
			{
				try
				{
					using var systemScope = _userContextScopeFactory.Create(SystemUserContext.Instance);

					//notification email account is currently saving per tenant, so it needs to be removed for each tenant
					IEnumerable<ServerEmailAccountListItem> accountsFromCurrentTenant;

					// Under a perpetual license, accounts are matched on tenant database name
					// alone. Otherwise the tenant scope is looked up by the user's tenant name, or
					// the vendor scope is used when that name is empty, and both database name and
					// vendor ID must match.
					if (systemScope.LifetimeScope.Resolve<IMultitenancySettings>().LicenseProvidedByPerpetual)
					{
						accountsFromCurrentTenant = emailAccounts.Where(x => x.TenantDbName == user.TenantDbName);
					}
					else
					{
						var multitenancyDatabase = systemScope.LifetimeScope.Resolve<IMultitenancyDatabase>();

						var accountCacheScope = !string.IsNullOrEmpty(user.TenantDbName)
							? await multitenancyDatabase.GetScopeByNameAsync(user.TenantDbName, cancellationToken)
							: await multitenancyDatabase.GetVendorScopeAsync(cancellationToken);

						// This continue moves the outer loop to the next user. The system scope is
						// disposed and no email cleanup is done for this user.
						if (accountCacheScope == null)
						{
							continue;
						}

						accountsFromCurrentTenant = emailAccounts.Where(x => x.TenantDbName == accountCacheScope.DbName && x.VendorID == accountCacheScope.VendorID);
					}

					foreach (var account in accountsFromCurrentTenant)
					{
						// Accounts with notifications turned off keep the user in their recipient
						// list.
						if (!account.EmailNotificationSettings.IsNotificationsEnabled)
						{
							continue;
						}

						account.EmailNotificationSettings.RecieventUsers.Remove(user.ID);
						// Each account that passes the check is saved, even when the user was not
						// in its list.
						await _notificationService.SaveEmailAccountAsync(account, cancellationToken);
					}
				}
				catch (Exception ex)
				{
					// Errors are caught per user, so the loop goes on. Team and role removal for
					// this user has already happened.
					_logger.LogError(ex, "Could not get email accounts for account cache scope");
				}
			}
		}
	}

	/// <summary>
	/// For each user, reads Active Directory details. The display name is updated on a freshly
	/// loaded copy. For email there are three cases: an address owned by nobody is added as an
	/// email account, owners are notified, and the primary notification account may be replaced; an
	/// address owned by another user is skipped; an address owned by this user only refreshes
	/// timeline notification details.
	/// </summary>
	[SupportedOSPlatform("windows")]
	public async Task UpdateUserDetailsFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
	{
		foreach (var user in users)
		{
			//Get updated user details from AD
			var (isSuccess, windowsUser, error) = (false, default(IWindowsUser), default(string));
			// An exception is logged and leaves isSuccess false, so the user is skipped below.
			try
			{
				(isSuccess, windowsUser, error) = _windowsUserFinder.TryGetUserInfo(user);
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Error while fetching Windows user details for user \"{Username}\"", user.Username);
			}
			if (!isSuccess)
			{
				continue;
			}

			//Update user accounts and notification settings if changed in AD
			//Get fresh user instance from db to not interfere if other thread already updated user
			var userFreshInstance = await _userDatabase.GetAsync(user.ID, cancellationToken);
			if(userFreshInstance.DisplayName != windowsUser.DisplayName)
			{
				userFreshInstance.DisplayName = windowsUser.DisplayName;
				await _userDatabase.UpdateAsync(userFreshInstance, cancellationToken);
			}

			// An empty address or one in the placeholder domain leaves email accounts unchanged.
			// Only the display name may change.
			if (!string.IsNullOrWhiteSpace(windowsUser.Email) && !windowsUser.Email.Contains(StringExtensions.PlaceholderEmailDomain))
			{
				var userWithUpdatedEmail = await _userDatabase.GetByEmailAsync(windowsUser.Email, cancellationToken);
				// Null means no user in the database has this address yet.
				if(userWithUpdatedEmail == null)
				{
					//Add new email and notification account if email is new
					using var userAddEmailAccountScope = _userContextScopeFactory.FromUserId(user.ID);
					var userAddEmailAccountService = userAddEmailAccountScope.LifetimeScope.Resolve<IUserAccountService>();
					var notificationAddEmailAccountService = userAddEmailAccountScope.LifetimeScope.Resolve<NotificationService>();
					var emailToAdd = windowsUser.Email;

                    // The account is added only if none of the user's email accounts has this
                    // address. Otherwise the next user starts, which also skips the
                    // primary-account replacement below.
                    if (_timelineService.GetEmailAccounts(user.ID).All(x => x.Value != emailToAdd))
					{
						var newAccountId = await userAddEmailAccountService.AddEmailAccountAsync(user.ID, emailToAdd, cancellationToken);

						//Send notifications to new email account for users that can handle email change
						var account = await _notificationService.GetOrCreateUserEmailAccountAsync(emailToAdd, cancellationToken);
						var usersToNotify = await _notificationService.GetNotificationUsersNotHandlingProductivityReportSettingsAsync(
							emailToAdd,
							cancellationToken);

						// Notifies the users found for this address about the new account ID,
						// passing the account's vendor name.
						await notificationAddEmailAccountService.EmailAccountAddedAutomaticallyAsync(usersToNotify, newAccountId, account.VendorName);
					}
					else
					{
						//No changes to emial accounts
						continue;
					}

					//Replace notification account if currently used notification email account is deleted
					var notificationEmailAccountId = _timelineService.GetEmailAccounts(user.ID).SingleOrDefault(x => x.IsPrimary)?.Key;
					// The key comes from the user's single primary email account. SingleOrDefault
					// throws if more than one account is primary.
					if (notificationEmailAccountId != null)
					{
						var notificationSettings = _timelineService.GetUserAutomaticNotificationsSettings(user.ID);

						// Replacement happens only when automatic notifications point at the
						// primary account. UpdateEmailAddressAsync moves that account to the new
						// address, and notification details for all timelines are then rebuilt.
						if (notificationSettings.EmailAccountId == notificationEmailAccountId)
						{
							var allExternalUserSources = await _notificationService
										.GetUserSourcesAsync(cancellationToken);

							using var addNotificationEmailAccountScope = _userContextScopeFactory.FromUserId(user.ID);
							var addEmailAccountService = addNotificationEmailAccountScope.LifetimeScope.Resolve<IUserAccountService>();
							var addEmailAccountEmailAccountService = addNotificationEmailAccountScope.LifetimeScope.Resolve<IEmailAccountService>();
							var newEmailAccountId = await addEmailAccountService.UpdateEmailAddressAsync(notificationEmailAccountId.Value, emailToAdd, user.ID, cancellationToken);

							// Reloaded after the address change so the refresh works with the
							// saved user.
							var savedUser = await _userDatabase.GetAsync(user.ID, cancellationToken);

							await addEmailAccountEmailAccountService.UpdateNotificationDetailsForAllTimelinesAsync(savedUser, notificationEmailAccountId.Value, allExternalUserSources, cancellationToken);
						}
					}
					
					// The remaining steps are only for an address that already belongs to this
					// user.
					continue;
				}

				if (userWithUpdatedEmail.ID != user.ID)
				{
					// If the email is already used by another user, skip it.
					continue;
				}

				//Update timeline details if required
				var allExternalUserSourcesUpdatedUser = await _notificationService
					.GetUserSourcesAsync(cancellationToken);

				using var updateDetailsAccountScope = _userContextScopeFactory.FromUserId(user.ID);
				var updateEmailAccountService = updateDetailsAccountScope.LifetimeScope.Resolve<IEmailAccountService>();

				// Null account ID, since the address already belongs to this user and no account
				// was replaced.
				await updateEmailAccountService.UpdateNotificationDetailsForAllTimelinesAsync(userWithUpdatedEmail, null, allExternalUserSourcesUpdatedUser, cancellationToken);
			}
		}
	}

	[SupportedOSPlatform("windows")]
	public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
	{
		//Rename duplicated usernames (pascal case concatenated with all versions of pascal cased Domain prefixes) according to AD
		var allDbUsers = await _userDatabase.GetAllAsync(cancellationToken);
		foreach (var goodUser in await _userDatabase.GetDuplicateUsernamesAsync(cancellationToken))
		{
			var domainPrefixes = allDbUsers
				.Where(a => a.Username.EndsWith('\\' + goodUser.Username) && a.Username != goodUser.Username)
				.Select(a => a.Username[..^(1 + goodUser.Username.Length)])
				.Distinct();

			foreach (var domainPrefix in domainPrefixes)
			{
				var oldUsername = domainPrefix + '\\' + goodUser.Username;
				var isSuccess = _windowsUserFinder.TryGetUserInfo(new UserSourceWithoutIDAndDisplayName(oldUsername), out var windowsUser, out _);
				if (!isSuccess)
				{
					continue;
				}

				// A name mismatch means the prefixed account is treated as a different person and
				// is left alone.
				if (windowsUser.FirstName != goodUser.FirstName || windowsUser.LastName != goodUser.LastName)
				{
					continue;
				}

				var user = await _userDatabase.GetByUsernameAsync(oldUsername, cancellationToken);
				// Null means no user has the prefixed username, so there is nothing to rename.
				if (user == null)
				{
					continue;
				}

				try
				{
					// The rename runs before the email move. If the email update throws, the
					// rename stays and only a warning is logged.
					await _userDatabase.RenameUsernameAsync(oldUsername, goodUser.Username, cancellationToken);
					await _windowsUserFinder.UpdateEmailsToOtherUserInternalProfilesAsync(goodUser.Username, oldUsername, cancellationToken);
					_logger.LogInformation("Windows user \"{OldUsername}\" renamed to \"{NewUsername}\"", oldUsername, goodUser.Username);
				}
				catch (Exception ex)
				{
					_logger.LogWarning(ex, "Error while renaming Windows user");
				}
			}
		}
	}

	/// <summary>
	/// Sources with an empty username or the Empty source type are dropped. The rest run
	/// get-or-create concurrently. Only existing, created or account-level users are returned;
	/// results of any other type are left out.
	/// </summary>
	public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
	{
		var validUserSources = userSources.Where(IsNameAndSourceTypeNotEmpty).ToArray();
		var userResultTasks = validUserSources.Select(u => GetOrCreateUserAsync(u, cancellationToken));
		var userResults = await Task.WhenAll(userResultTasks);
		return userResults
			.Where(r => r.ResultType is GetOrCreateUserResultType.UserAlreadyExist or GetOrCreateUserResultType.UserCreated or GetOrCreateUserResultType.ActualUserAlreadyExist)
			.Select(u => u.User)
			.ToArray();

		static bool IsNameAndSourceTypeNotEmpty(IUserSource userSource)
			=> !string.IsNullOrEmpty(userSource.Username) && userSource.SourceType is not DomainUserSourceType.Empty;
	}

	/// <summary>
	/// Fast path: an existing local user is returned. Under multitenancy the account database
	/// reached through a context built from the HTTP context is checked next. Only then is the lock
	/// taken and creation done.
	/// </summary>
	public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
	{
		var userId = await _userDatabase.GetUserIdByUsernameAsync(userSource.Username, cancellationToken);
		if (userId is not null)
		{
			var user = await GetAsync(userId.Value, cancellationToken);
			return new(user, GetOrCreateUserResultType.UserAlreadyExist);
		}

		if (_multitenancySettings.IsMultitenancyEnabled)
		{
			//EmptyUserSource is only used to call this method, so HttpContext is always set
			var userContext = GetOrCreateUserContext.CreateNewContextFromHttpContext(false, null);
			await using var scope = _userContextScopeFactory.Create(userContext);
			var userDatabase = scope.LifetimeScope.Resolve<IUserDatabase>();

			var accountUser = await userDatabase.GetByUsernameAsync(userSource.Username, cancellationToken);
			if (accountUser is not null)
			{
				return new(accountUser, GetOrCreateUserResultType.ActualUserAlreadyExist);
			}
		}

		// The lock applies only to external user sources. Other source types get null, and a using
		// on null disposes nothing.
		using var userLock = userSource.SourceType is DomainUserSourceType.ExternalUserSource
			? _getOrCreateUserLock.AcquireLock(_multitenancySettings.IsMultitenancyEnabled ? userSource.Username : string.Empty)
			: null;

		// Checked again after the lock is taken, so a user created meanwhile by a concurrent call
		// is returned and no duplicate is made.
		var anotherUserId = await _userDatabase.GetUserIdByUsernameAsync(userSource.Username, cancellationToken);
		if (anotherUserId is not null)
		{
			var user = await GetAsync(anotherUserId.Value, cancellationToken);
			return new(user, GetOrCreateUserResultType.UserAlreadyExist);
		}

		var createdUser = await CreateUserAsync(userSource, cancellationToken);
		return new(createdUser, GetOrCreateUserResultType.UserCreated);
	}

	public async Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
	{
		// A ServerUser supplies its own tenant. Any other source falls back to the current tenant
		// name.
		var tenantName = (user as ServerUser)?.TenantDbName ?? _multitenancySettings.TenantName;
		// A ServerUser gets a scope for its own ID. Other sources get a tenant or vendor scope.
		var userScope = user is ServerUser existingServerUser
			? _userContextScopeFactory.FromUserId(existingServerUser.ID)
			: _userContextScopeFactory.CreateForTenantOrVendorScope(tenantName);

		// The discard disposes the chosen scope when the method returns.
		await using var __ = userScope;

		var userDatabase = userScope.LifetimeScope.Resolve<IUserDatabase>();

		// The user is loaded through this service. The scoped database is used only for the
		// update.
		var serverUser = await GetAsync(user, cancellationToken);

		//Not supported to handle multiple tenants here, do only for current tenant's license features
		if (serverUser.IsPermanent)
		{
			return serverUser;
		}

		// When the license limit is not exceeded, only the warning timestamp is updated and
		// nothing is unlocked.
		if (!_licenseReader.ExceedsSubscriptionLicenseLimit)
		{
			await UpdateFreeUserExceedingLicenseLimitWarningViewTimestampAsync(cancellationToken);

			return serverUser;
		}

		// There is nothing to unlock when LockedUntil is unset or no longer in the future.
		if (serverUser.LockedUntil is not { } lockedUntil)
		{
			return serverUser;
		}

		if (!lockedUntil.IsInFuture(_timeProvider))
		{
			return serverUser;
		}

		await UpdateFreeUserExceedingLicenseLimitWarningViewTimestampAsync(cancellationToken);

		var updatedUser = serverUser.With(u => u.WithLockedUntil(null));

		// Needs a current user context scope. The acting user is recorded as the modifier in the
		// audit data.
		var userModifierId = _userContextScopeFactory.GetCurrentOrThrow().UserContext.UserId;
		var auditData = AuditData.Create(userModifierId, _timeProvider.GetUtcNow().UtcDateTime);

		updatedUser = await userDatabase.UpdateAsync(updatedUser, auditData.Modification, cancellationToken);

		//Enable usage recording again
		await _assignmentUpdaterFactory.CreateUpdater(serverUser.ID).ClearBlockTimesAsync(cancellationToken);

		return updatedUser;
	}
}
