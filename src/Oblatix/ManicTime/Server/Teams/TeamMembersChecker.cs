using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Teams;

public class TeamMembersChecker(IUserAccessor userAccessor, TeamDatabase teamDatabase, IUserDatabase userDatabase)
{
	/// <summary>
	/// The other members of the current user's teams. Teams carry no permissions of their own, so a
	/// shared team authorizes every operation on a member.
	/// </summary>
	public async Task<ServerUser[]> GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation operation, CancellationToken cancellationToken)
	{
		var userId = userAccessor.User.UserId;
		var teams = await teamDatabase.GetTeamsFromUserAsync(userId, cancellationToken).ConfigureAwait(false);
		var memberIds = teams.SelectMany(t => t.Members).Select(m => m.UserId).Where(id => id != userId).Distinct().ToArray();
		return memberIds.Length == 0 ? [] : await userDatabase.GetUsersAsync(cancellationToken, memberIds).ConfigureAwait(false);
	}
}
