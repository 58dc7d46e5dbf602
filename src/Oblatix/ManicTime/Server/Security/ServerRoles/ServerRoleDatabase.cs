/*
 * Server roles and role memberships, stored as one row per role and user pair under a composite
 * key, with queries and deletions over them. Each method opens its own context from the factory
 * and disposes it when done.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using Oblatix.ManicTime.Shared.EntityFramework;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security.ServerRoles;

public class ServerRole
{
	[Key]
	public int ID { get; set; }

	public string? Name { get; set; }
}

[PrimaryKey(nameof(ServerRoleId), nameof(UserId))]
public class ServerRoleMember
{
	public int ServerRoleId { get; set; }

	public int UserId { get; set; }
}

public class ServerRoleDatabase(Func<DatabaseContext> databaseContextFactory)
{
	/// <summary>
	/// The role of users that have no other.
	/// </summary>
	public const string MemberRoleName = "Member";

	public async Task<IEnumerable<ServerRole>> GetServerRolesFromUserAsync(int userId, CancellationToken cancellationToken)
	{
		await using var context = databaseContextFactory();
		// A role is returned only when a member row links it to the user. A user with no
		// memberships gets an empty list.
		return await context.ServerRoles
			.Where(r => context.ServerRoleMembers.Any(m => m.ServerRoleId == r.ID && m.UserId == userId))
			.ToListAsync(cancellationToken);
	}

	public async Task RemoveUserFromServerRole(int serverRoleId, int userId, CancellationToken cancellationToken)
	{
		await using var context = databaseContextFactory();
		// Removing a pair that does not exist deletes nothing and does not throw.
		await context.ServerRoleMembers.Where(m => m.ServerRoleId == serverRoleId && m.UserId == userId).ExecuteDeleteAsync(cancellationToken);
	}

	public async Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken)
	{
		await using var context = databaseContextFactory();
		await context.ServerRoleMembers.Where(m => m.UserId == userId).ExecuteDeleteAsync(cancellationToken);
	}

	/// <summary>
	/// Gives a user who has no role the member role, which is made when first needed.
	/// </summary>
	public async Task AssignUserToUnassignedMemberServerRoleAsync(ServerUser user, CancellationToken cancellationToken)
	{
		await using var context = databaseContextFactory();
		// A user who already holds any role, not only the member role, is left unchanged.
		if (await context.ServerRoleMembers.AnyAsync(m => m.UserId == user.UserId, cancellationToken))
			return;

		// SingleOrDefault throws if more than one role is named Member.
		var role = await context.ServerRoles.SingleOrDefaultAsync(r => r.Name == MemberRoleName, cancellationToken);
		if (role == null)
		{
			role = context.ServerRoles.Add(new ServerRole { Name = MemberRoleName }).Entity;
			// The new role is saved first so that the database gives it its ID before the member
			// row below refers to it.
			await context.SaveChangesAsync(cancellationToken);
		}

		context.ServerRoleMembers.Add(new ServerRoleMember { ServerRoleId = role.ID, UserId = user.UserId });
		await context.SaveChangesAsync(cancellationToken);
	}
}
