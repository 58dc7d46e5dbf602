/*
 * Stores teams with their members and reads them back with members loaded, opening a fresh context
 * per method. RemoveMember only builds an edited copy, so a removal reaches the database through
 * SaveAsync or RemoveUserFromTeamAsync. SaveAsync makes the stored member rows match the team's
 * Members list: it deletes the rows missing from the list, then adds the ones not yet stored.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using Oblatix.ManicTime.Shared.EntityFramework;

namespace Oblatix.ManicTime.Shared.Teams;

public class Team
{
	[Key]
	public int ID { get; set; }

	public List<TeamMember> Members { get; set; } = [];

	/// <summary>
	/// A copy of the team without the given user.
	/// </summary>
	public Team RemoveMember(int userId) => new() { ID = ID, Members = Members.Where(m => m.UserId != userId).ToList() };
}

/// <summary>
/// The composite key lets a user appear at most once per team.
/// </summary>
[PrimaryKey(nameof(TeamId), nameof(UserId))]
public class TeamMember
{
	public int TeamId { get; set; }

	public int UserId { get; set; }
}

public class TeamDatabase(Func<DatabaseContext> databaseContextFactory)
{
	public async Task<IEnumerable<Team>> GetTeamsFromUserAsync(int userId, CancellationToken cancellationToken)
	{
		await using var context = databaseContextFactory();
		// Include loads every member of each matching team, not only the given user.
		return await context.Teams.Include(t => t.Members).Where(t => t.Members.Any(m => m.UserId == userId)).ToListAsync(cancellationToken);
	}

	public async Task RemoveUserFromTeamAsync(int teamId, int userId, CancellationToken cancellationToken)
	{
		await using var context = databaseContextFactory();
		// Deletes at once; a user who is not in the team deletes nothing and does not throw.
		await context.TeamMembers.Where(m => m.TeamId == teamId && m.UserId == userId).ExecuteDeleteAsync(cancellationToken);
	}

	public async Task<IEnumerable<Team>> GetAllAsync(CancellationToken cancellationToken)
	{
		await using var context = databaseContextFactory();
		return await context.Teams.Include(t => t.Members).ToListAsync(cancellationToken);
	}

	/// <summary>
	/// Stores the team's member list as the team holds it.
	/// </summary>
	public async Task SaveAsync(Team team, CancellationToken cancellationToken)
	{
		await using var context = databaseContextFactory();
		// An empty Members list deletes every member row of the team.
		var memberIds = team.Members.Select(m => m.UserId).ToList();
		// For example, with stored members 1, 2 and 3 and the list 2 and 4, this deletes 1 and 3,
		// the query below finds 2, and 4 is added.
		await context.TeamMembers.Where(m => m.TeamId == team.ID && !memberIds.Contains(m.UserId)).ExecuteDeleteAsync(cancellationToken);
		var storedIds = await context.TeamMembers.Where(m => m.TeamId == team.ID).Select(m => m.UserId).ToListAsync(cancellationToken);
		// Except also drops duplicates, so a user listed twice is added once, as the composite key
		// needs.
		context.TeamMembers.AddRange(memberIds.Except(storedIds).Select(userId => new TeamMember { TeamId = team.ID, UserId = userId }));
		await context.SaveChangesAsync(cancellationToken);
	}
}
