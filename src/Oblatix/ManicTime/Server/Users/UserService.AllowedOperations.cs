/*
 * Works out, for each server user, the set of operations the current user may perform on them, and
 * carries out deactivation and the clean-up it needs. GetAllowedOperationsAsync reads the active
 * (non-deleted) user count and license limits once, then builds each user's set from identity
 * type, admin role, deleted flag, and whether the current user is that user or the first admin.
 * CheckAllowedOperationsAsync runs the same rules for one user and one operation. DeactivateAsync
 * marks the user deleted and calls two helpers that each open their own database context and
 * commit on their own, before the user's own changes are saved.
 */
using Oblatix.ManicTime.Configuration;
using Oblatix.ManicTime.Server.Configuration;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Shared.EntityFramework;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    /// <summary>
    /// Wraps the given credentials and secrets in a new ManicTimeUser; any argument left out stays
    /// null.
    /// </summary>
    public IUserSource CreateUserSource(string username, string displayName = null,
        string password = null, string token = null,
        string cookieSecret = null, string lockSecret = null, string passwordResetSecret = null)
        => new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);

    public async Task<ServerUser> DeactivateAsync(ServerUser serverUser,
        CancellationToken cancellationToken)
    {
        // Attach tracks the detached user as unchanged, so only the flag and timestamp set below
        // are written by SaveChangesAsync.
        await using DatabaseContext databaseContext = _databaseContextFactory.Invoke();
        serverUser = databaseContext.ServerUsers.Attach(serverUser).Entity;
        serverUser.Deleted = true;
        serverUser.LockTimestamp = DateTimeOffset.Now;
        // These helpers commit in their own contexts right away, so work-time settings and
        // relations are already removed by the time the deleted flag is saved.
        await DeleteCustomWorkTimeSettingsAsync(serverUser.Id, cancellationToken).ConfigureAwait(false);
        await RemoveAllUserReferencesAsync(serverUser, cancellationToken).ConfigureAwait(false);
        await databaseContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return serverUser;
    }

    /// <summary>
    /// True while the number of non-deleted users is strictly below the license's Password limit;
    /// with a limit of 5 and 5 active users it returns false.
    /// </summary>
    public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default)
    {
        await using DatabaseContext dbContext = _databaseContextFactory.Invoke();
        int passwordLimit = _serverLicenseService.GetRequestsPerTimeframe().Password;
        int count = await dbContext.ServerUsers
            .Where(su => !su.Deleted).CountAsync(cancellationToken);
        return count < passwordLimit;
    }

    /// <summary>
    /// Returns a map from user id to that user's allowed operations; duplicate ids in users make
    /// ToDictionary throw.
    /// </summary>
    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(
        IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default)
    {
        await using DatabaseContext dbContext = _databaseContextFactory.Invoke();
        int passwordLimit = _serverLicenseService.GetRequestsPerTimeframe().Password;
        // Counts all non-deleted users in the database, not only those passed in, and drives the
        // DEACTIVATE, PURGE and timeline-license checks below.
        int activeUserCount = await dbContext.ServerUsers
            .Where(su => !su.Deleted)
            .CountAsync(cancellationToken).ConfigureAwait(false);
        bool canUserBeAdded =
            await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

        // Groups only non-deleted users by platform, with a null origin filed under the default
        // user name.
        Dictionary<string, ServerUser[]> platformUserGroups = users
            .Where(su => !su.Deleted)
            .GroupBy(su => su.PlatformOrigin)
            .ToDictionary(su => su.Key ?? ManicTimeConstants.DefaultUserInformation.Name, spu => spu.ToArray());

        //get for each establishment an OvertimeDaysLimit from license
        Dictionary<string, int> overtimeDaysLimitDictionary = platformUserGroups.Keys
            .Where(pg => pg != ManicTimeConstants.DefaultUserInformation.Name)
            .ToDictionary(k => k, v => _serverLicenseService.GetOvertimeDaysLimit());

        int oldDevices = await _serverLicenseService.GetOldDevicesAsync(cancellationToken);

        return users.ToDictionary(su => su.Id,
            su =>
            {
                // Every user, deleted or not, starts with these three view operations.
                HashSet<ServerUserOperation> operations = new()
                {
                    ServerUserOperation.VIEW_DETAILS,
                    ServerUserOperation.OPEN_ACTIVITY_TIMELINE,
                    ServerUserOperation.CONNECT_TO_DEVICE
                };

                // A system user is flagged outdated if its last timeline is over 10 minutes old,
                // e.g. 15 minutes ago, or if the license reports any old devices.
                const int serviceDisconnectedTimeLimitInMinutes = 10;
                if (su.IdentityType == IdentityType.SystemUser &&
                    (DateTimeOffset.Now - su.LastTimelineTimestamp > TimeSpan.FromMinutes(serviceDisconnectedTimeLimitInMinutes) || oldDevices > 0))
                    operations.Add(ServerUserOperation.DEVICE_OUTDATED);
                // Because Undefined is never SystemUser, this branch is entered for every identity
                // type except SystemUser, null included.
                if ((SystemSettings.IsActiveDirectory() && su.IdentityType == IdentityType.Undefined) || su.IdentityType is not IdentityType.SystemUser)
                {
                    if (_serverLicenseService.IsTimelineAllowed(activeUserCount))
                        operations.Add(ServerUserOperation.OPEN_TIMELINE);

                    // The user themself or the first admin gets the full self-service set, with no
                    // overtime or deactivation operations.
                    if (currentUserId == su.Id || currentUserId == WebserverConstants.FirstAdminId)
                    {
                        if (_serverLicenseService.IsTimelineAllowed(activeUserCount))
                            operations.Add(ServerUserOperation.EDIT_TIMELINE);
                        operations.Add(ServerUserOperation.CHANGE_PASSWORD);
                        operations.Add(ServerUserOperation.EDIT_SETTINGS);
                        operations.Add(ServerUserOperation.PAUSE_LICENSE_CONTROL);
                        // MAKE_ADMIN is offered here only when the identity type is null or
                        // Undefined.
                        if (su.IdentityType is null or IdentityType.Undefined)
                            operations.Add(ServerUserOperation.MAKE_ADMIN);
                        operations.Add(ServerUserOperation.LOG_OUT);
                        operations.Add(ServerUserOperation.END_SESSION);
                        operations.Add(ServerUserOperation.CREATE_BACKUP);
                    }
                    else
                    {
                        if (_serverLicenseService.IsTimelineAllowed(activeUserCount))
                            operations.Add(ServerUserOperation.EDIT_TIMELINE);
                        operations.Add(ServerUserOperation.EDIT_SETTINGS);
                        operations.Add(ServerUserOperation.CREATE_BACKUP);

                        // Overtime can be granted or revoked for deleted users, for admins who
                        // already have overtime, or when the user's platform has a positive
                        // overtime limit.
                        bool isFullAdmin = su.IsAdministrator == UserRole.FullAdministration;
                        bool isLimitedAdmin = su.IsAdministrator == UserRole.LimitedAdministration;
                        bool isOvertimeEnabled = su.Deleted ||
                                                 (su.Overtime && (isFullAdmin || isLimitedAdmin)) ||
                                                 (overtimeDaysLimitDictionary.ContainsKey(su.PlatformOrigin ?? ManicTimeConstants.DefaultUserInformation.Name) &&
                                                  overtimeDaysLimitDictionary[su.PlatformOrigin ?? ManicTimeConstants.DefaultUserInformation.Name] > 0);
                        if (isOvertimeEnabled)
                            operations.Add(su.Overtime ? ServerUserOperation.REVOKE_OVERTIME : ServerUserOperation.GRANT_OVERTIME);

                        bool isAdmin = su.IsAdministrator is UserRole.FullAdministration or UserRole.LimitedAdministration;

                        // Non-admins can be deactivated only when active users exceed both 2 and
                        // the Password limit; with a limit of 5 and 6 active users it is offered.
                        if (!su.Deleted && activeUserCount > 2 && activeUserCount > passwordLimit && !isAdmin)
                            operations.Add(ServerUserOperation.DEACTIVATE);

                        // This query runs synchronously on the shared context once for each user
                        // that reaches this branch.
                        List<ServerUser> admins = dbContext.ServerUsers
                            .Where(user => user.IsAdministrator == UserRole.FullAdministration ||
                                           user.IsAdministrator == UserRole.LimitedAdministration).ToList();

                        int numberOfFullAdmins =
                            admins.Count(user => user.IsAdministrator == UserRole.FullAdministration);

                        int numberOfLimitedAdmins =
                            admins.Count(user => user.IsAdministrator == UserRole.LimitedAdministration);

                        int numberOfAllAdmins = numberOfFullAdmins + numberOfLimitedAdmins;

                        // A limited admin is manageable only if another admin remains; with two
                        // limited admins and no full admin, 2 > 1 holds, but a sole limited admin
                        // is not.
                        bool managableUser = su.IsAdministrator == UserRole.NotAdministrator ||
                                             (su.IsAdministrator == UserRole.LimitedAdministration &&
                                              (numberOfLimitedAdmins > 1 || numberOfFullAdmins > 0) &&
                                              numberOfAllAdmins > 1);
                        if (managableUser)
                        {
                            if (!su.Deleted)
                            {
                                operations.Add(ServerUserOperation.RESET_PASSWORD);
                                operations.Add(ServerUserOperation.RESET_PASSWORD_HARD);
                            }

                            // Offers the opposite of the user's current admin state.
                            operations.Add(isAdmin ? ServerUserOperation.REVOKE_ADMIN : ServerUserOperation.MAKE_ADMIN);
                        }

                        // Full admins can be edited only by themselves or by the first admin.
                        bool adminHasAllRights = currentUserId == WebserverConstants.FirstAdminId ||
                                                 currentUserId == su.Id;
                        if (!su.Deleted && (adminHasAllRights || su.IsAdministrator != UserRole.FullAdministration))
                        {
                            operations.Add(ServerUserOperation.EDIT_USER_DETAILS);

                            // The set ignores repeats, so REVOKE_OVERTIME or DEACTIVATE added
                            // again here does not duplicate the earlier entry.
                            if (su.Overtime)
                            {
                                operations.Add(ServerUserOperation.REVOKE_OVERTIME);
                            }

                            if (su.IsAdministrator == UserRole.NotAdministrator &&
                                activeUserCount > 2 &&
                                activeUserCount > passwordLimit)
                            {
                                operations.Add(ServerUserOperation.DEACTIVATE);
                            }
                        }
                        // Only deleted non-admins can be reactivated.
                        if (su.Deleted && su.IsAdministrator == UserRole.NotAdministrator)
                            operations.Add(ServerUserOperation.REACTIVATE);
                    }
                }
                // Applies to every non-deleted user, system users included, once active users
                // exceed the Password limit.
                if (activeUserCount > passwordLimit && !su.Deleted)
                    operations.Add(ServerUserOperation.PURGE);

                // Applies to every active non-system user, whatever the current user is.
                if (!su.Deleted && su.IdentityType is not IdentityType.SystemUser)
                {
                    if (su.IsAdministrator == UserRole.LimitedAdministration)
                        operations.Add(ServerUserOperation.EDIT_SETTINGS);

                    if (currentUserId == WebserverConstants.FirstAdminId || su.IsAdministrator == UserRole.NotAdministrator)
                    {
                        bool isCurrentAdmin = su.IsAdministrator is UserRole.FullAdministration or UserRole.LimitedAdministration;
                        // Invitations need both room under the Password limit and the fast license
                        // check passing.
                        if (canUserBeAdded && performFastLicenseKeyCheckAsync())
                            operations.Add(ServerUserOperation.CREATE_INVITATION);
                        operations.Add(ServerUserOperation.MANAGE_EXISTING_ACTIVITIES);
                        operations.Add(isCurrentAdmin
                            ? ServerUserOperation.REVOKE_ADMIN
                            : ServerUserOperation.MAKE_ADMIN);
                        operations.Add(ServerUserOperation.PLATFORM_UPDATE);
                        operations.Add(ServerUserOperation.LOAD_CSV);
                    }
                    // PURGE and DELETE are added for every active non-system user, whether or not
                    // the user was inside the block above.
                    operations.Add(ServerUserOperation.PURGE);
                    operations.Add(ServerUserOperation.DELETE);
                }

                return (IReadOnlySet<ServerUserOperation>)operations;
            });
        // Synchronous local check: true when the active count is at most the users limit of the
        // cached fast check; with no result the limit counts as 0, so only zero users pass.
        bool performFastLicenseKeyCheckAsync()
        {
            var (fastCheck, _) = _fastLicenseKeyCheckTask;
            return activeUserCount <= (fastCheck?.UsersLimit ?? 0);
        }
    }

    public async Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId,
        ServerUserOperation serverUserOperation, CancellationToken cancellationToken = default)
    {
        // Runs the full rule set for a single user and answers false when the id is absent or the
        // operation is not in the set.
        Dictionary<int, IReadOnlySet<ServerUserOperation>> allowedOperations =
            await GetAllowedOperationsAsync(new[] { user }, currentUserId, cancellationToken).ConfigureAwait(false);
        return allowedOperations.TryGetValue(user.Id, out IReadOnlySet<ServerUserOperation> operations) &&
               operations.Contains(serverUserOperation);
    }

    /// <summary>
    /// Callers are analyzed as Windows-only, since the Active Directory and WindowsIdentity types
    /// below need it.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private async Task UpdateUserDetailsFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
    {
        using WindowsIdentity identity = new(user.Username);
        using PrincipalContext principalContext = new(ContextType.Domain);
        // Returns early when the user's SAM name resolves to a domain group rather than a user.
        if (GroupPrincipal.FindByIdentity(principalContext, user.GetSam()) is not null)
            return;

        // With no group list on the identity, a debug entry is logged and nothing else is done.
        if (identity.Groups is null)
        {
            _logger.ManicTimeLog(LogSeverity.Debug, new Exception($"User '{user.Username}' is not allowed to browse Active Directory"), WebserverCategories.Api);
            return;
        }

        await Task.CompletedTask;
    }

    /// <summary>
    /// Collects the user's relations from both relation sets, using RelationalIntIdComparer to
    /// merge duplicates, removes each and commits in this context.
    /// </summary>
    private async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
    {
        await using DatabaseContext databaseContext = _databaseContextFactory.Invoke();
        List<RelationalIntId<IUser, IService>> orphanedUserServerRelations = (await databaseContext.IUserServerUsers
            .Where(rel => rel.Right.Id == user.Id)
            .ToListAsync(cancellationToken))
            .Union(await databaseContext.IUserServerServerUsers
            .Where(rel => rel.Right.Id == user.Id)
            .ToListAsync(cancellationToken), new RelationalIntIdComparer())
            .ToList();

        if (orphanedUserServerRelations.Count > 0)
            foreach (RelationalIntId<IUser, IService> userServerRelation in orphanedUserServerRelations)
            {
                _ = databaseContext.Remove(userServerRelation);
            }

        await databaseContext.SaveChangesAsync(cancellationToken);
    }

    private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
    {
        await using DatabaseContext databaseContext = _databaseContextFactory.Invoke();
        // ExecuteDeleteAsync issues one bulk delete straight to the database, without loading rows
        // or waiting for SaveChanges.
        await databaseContext.WorkTimeSettings.Where(wts => wts.ServerUserId == userId)
            .ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Bulk-deletes every timeline segment whose IUserId matches, committed immediately in its own
    /// context.
    /// </summary>
    private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
    {
        await using DatabaseContext databaseContext = _databaseContextFactory.Invoke();
        await databaseContext.TimelineSegments.Where(ts => ts.IUserId == userId)
            .ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
    }
}
