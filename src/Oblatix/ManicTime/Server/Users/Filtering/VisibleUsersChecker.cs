/*
 * Decides which users the current user may see, optionally narrowed to a list of ids. Under
 * multitenancy a user can only ever see themselves. Otherwise the candidate rows are loaded from
 * the user database, and the result is either all of them (given the ViewUsers permission) or only
 * the current user plus the team members the team checker authorizes for ViewUsers. The current
 * user and the token come from the injected accessors on each call.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users.Filtering
{
    public class VisibleUsersChecker
    {
        private readonly IUserAccessor _userAccessor;
        private readonly IUserDatabase _userDatabase;
        private readonly IMultitenancySettings _multitenancySettings;
        private readonly TeamMembersChecker _teamMembersChecker;
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

        public VisibleUsersChecker(IAuthorizationTokenAccessor authorizationTokenAccessor, IUserAccessor userAccessor, IUserDatabase userDatabase, IMultitenancySettings multitenancySettings, TeamMembersChecker teamMembersChecker)
        {
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _userAccessor = userAccessor;
            _userDatabase = userDatabase;
            _multitenancySettings = multitenancySettings;
            _teamMembersChecker = teamMembersChecker;
        }

        /// <summary>
        /// Passing null means there is no id filter, so every user in the database is a candidate.
        /// </summary>
        public async Task<ServerUser[]> GetAllUsersVisibleToCurrentUserAsync(CancellationToken cancellationToken = default)
        {
            return await GetUsersVisibleToCurrentUserAsync(null, cancellationToken).ConfigureAwait(false);
        }

        public async Task<ServerUser[]> GetUsersVisibleToCurrentUserAsync(int[] userIdsToCheck, CancellationToken cancellationToken = default)
        {
            // An empty id list returns nothing straight away, while null falls through and means
            // all users.
            if (userIdsToCheck?.Length == 0)
            {
                return [];
            }

            if (_multitenancySettings.Enabled)
            {
                // Null, or a list that contains the current user's id, yields just that user;
                // anything else yields an empty array.
                return userIdsToCheck == null || userIdsToCheck.Contains(_userAccessor.User.UserId)
                    ? [_userAccessor.User]
                    : [];
            }

            // Asking only about yourself skips the database. For example, ids [7] with current
            // user 7 returns that user directly.
            if (userIdsToCheck?.Length == 1 && userIdsToCheck[0] == _userAccessor.User.UserId)
            {
                return [_userAccessor.User];
            }
            
            var users = userIdsToCheck == null ? await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false) : await _userDatabase.GetUsersAsync(cancellationToken, userIdsToCheck).ConfigureAwait(false);

            // Holding the ViewUsers permission returns the loaded rows unfiltered.
            if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ViewUsers))
            {
                return users;
            }

            var teamMembers = await _teamMembersChecker.GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation.ViewUsers, cancellationToken).ConfigureAwait(false);

            // The current user's own id is added so they stay visible next to the authorized team
            // members. For example, with team members 3 and 5, current user 7 and requested ids 3,
            // 4 and 7, users 3 and 7 remain, provided the database returned them.
            var returnUserIds = teamMembers.Select(a => a.UserId).Append(_userAccessor.User.UserId).ToHashSet();

            return users.Where(a => returnUserIds.Contains(a.UserId)).ToArray();
        }
    }
}
