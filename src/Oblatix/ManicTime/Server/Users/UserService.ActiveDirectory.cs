/*
 * Refreshes stored display names, usernames and emails from Windows account details. The batch
 * method updates users one at a time, in order, through the per-user async update. The single-user
 * method looks the user up by security id only when the global authentication type is "Windows",
 * and it saves only when a value changed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task UpdateNamesFromActiveDirectory(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
        {
            using var task = Profiler.Task(nameof(UserService) + "." + nameof(UpdateNamesFromActiveDirectory));

            foreach (var user in users)
            {
                await UpdateUserDetailsFromActiveDirectoryAsync(user, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task UpdateNameFromActiveDirectory(ServerUser user, CancellationToken cancellationToken)
        {
            using var task = Profiler.Task(nameof(UserService) + "." + nameof(UpdateNameFromActiveDirectory));

            // Any other authentication type leaves windowsUser null, and the method then does
            // nothing.
            var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows"
                ? _windowsUserFinder.FindBySecurityId(user.UserKey)
                : null;
            if (windowsUser != null)
            {
                // The detail lookup is limited to thirty seconds, in addition to the caller's
                // token.
                var userDetails = await windowsUser
                    .GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken);
                // By operator precedence, this saves when a looked-up name differs, when the
                // account's username differs, or when a looked-up email differs. The username
                // check counts even if no details came back.
                if (userDetails?.Name != null && (user.DisplayName != userDetails.Name) ||
                    (user.Username != windowsUser.Username) || (userDetails != null && userDetails.Email != null &&
                                                                user.Email != userDetails.Email))
                {
                    // Missing details fall back to the stored display name and email, so only
                    // values that were found overwrite.
                    await _userDatabase.SaveAsync(
                        user.Update(
                            windowsUser.Username,
                            userDetails?.Name ?? user.DisplayName,
                            user.UserKey,
                            userDetails?.Email ?? user.Email), cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }
}
