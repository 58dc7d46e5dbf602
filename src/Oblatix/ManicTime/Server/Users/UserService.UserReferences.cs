/*
 * Removes every record tied to one user, then deletes the user. The first group of deletions runs
 * inside a user context scope built for that user: timelines, server roles, leaves, notifications
 * and annual leave entries. With multitenancy enabled, that group also clears tenant-wide leave
 * types, tag combination lists and productivity assignments. Team memberships, work time settings,
 * screenshots, user-scoped app settings and email report jobs are removed afterwards. The user
 * record itself is deleted last.
 */
using Autofac.Core;
using Oblatix.ManicTime.Server.ActiveDirectory;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task RemoveAllUserReferences(ServerUser user, CancellationToken cancellationToken)
        {
            using var profilingScope = Profiler.Task(nameof(UserService) + "." + nameof(RemoveAllUserReferences));

            // The deletions up to the end of this block run with this user as the current context,
            // with no authorization token and with settings scoped to the user.
            using (_userContextScopeFactory.Create(new UserContext(user, AuthorizationToken.NotSet, SettingsScopes.User(user.UserId))))
            {
                await DeleteUserTimelinesAsync(user.UserId, cancellationToken).ConfigureAwait(false);

                await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(user.UserId, cancellationToken).ConfigureAwait(false);
                await _leaveService.DeleteAllForUserAsync(user.UserId, cancellationToken).ConfigureAwait(false);
                await _notificationService.DeleteAllForUser(user.UserId, cancellationToken).ConfigureAwait(false);

                // All annual leave records are loaded and filtered in memory. ToArray fixes the
                // list before any delete runs.
                foreach (var leave in (await _annualLeaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(x => x.UserId == user.UserId).ToArray())
                {
                    // Each delete gets CancellationToken.None, so cancellation is only observed by
                    // the load above, not between individual deletes.
                    await _annualLeaveDatabase.DeleteAsync(leave.Id, CancellationToken.None).ConfigureAwait(false);
                }

                // With multitenancy, these calls clear all leave types, all tag combination lists
                // and all productivity assignments for the current tenant, not only the user's.
                if (_multitenancySettings.Enabled)
                {
                    await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);

                    await _tagCombinationListDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);

                    using (var productivityAssignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false))
                    {
                        // DeleteAll only stages the removal; nothing is stored until CommitAsync.
                        productivityAssignmentUpdater.DeleteAll();
                        await productivityAssignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
                    }
                }
            }

            var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
            foreach (var team in teams)
            {
                // Only teams that list the user are rewritten. RemoveMember supplies the team
                // value that gets saved.
                if (team.Members.Any(x => x.UserId == user.UserId))
                {
                    await _teamDatabase.SaveAsync(team.RemoveMember(user.UserId), cancellationToken).ConfigureAwait(false);
                }
            }

            await DeleteCustomWorkTimeSettingsAsync(user.UserId, cancellationToken).ConfigureAwait(false);

            await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync(user.UserId.ToString(), cancellationToken).ConfigureAwait(false);

            // The updater is bound to the "User" scope keyed by the user id text. Deletes are
            // staged until the commit below.
            using (var updater = await _globalAppSettings.GetUpdaterAsync(new[] { new SettingsScope("User", user.UserId.ToString()) }, cancellationToken: cancellationToken).ConfigureAwait(false))
            {
                // Clear all of the user's custom settings.
                foreach (var root in updater.GetAllRootKeys())
                {
                    updater.Delete(root);
                }

                // Also remove per-user Email Reports jobs.
                EmailReportGlobalAppSettingsExtensions.CollectUserEmailReportGarbage(updater, user.UserId, _logger, _timeProvider);

                await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
            }

            // Without multitenancy, only assignments whose category owner is this user are
            // removed.
            if (!_multitenancySettings.Enabled)
            {
                using (var productivityTagUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false))
                {
                    productivityTagUpdater.DeleteRange(x => x.CategoryOwnerUserId == user.UserId);
                    await productivityTagUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }

            // Runs after every reference above has been cleared.
            await _userDatabase.DeleteAsync(user.UserId, cancellationToken).ConfigureAwait(false);
        }
    }
}
