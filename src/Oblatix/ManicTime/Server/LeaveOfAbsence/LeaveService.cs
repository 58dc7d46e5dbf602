/*
 * Entity types for leaves and leave types, with bulk deletions over them. Each method opens its
 * own context from the factory and disposes it when done.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using Oblatix.ManicTime.Shared.EntityFramework;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

public class Leave
{
	[Key]
	public int Id { get; set; }

	public int UserId { get; set; }
}

public class LeaveType
{
	[Key]
	public int Id { get; set; }
}

public class LeaveService(Func<DatabaseContext> databaseContextFactory)
{
	public async Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken)
	{
		await using var context = databaseContextFactory();
		// One statement removes every leave of the user. A user with no leaves is not an error.
		await context.Leaves.Where(l => l.UserId == userId).ExecuteDeleteAsync(cancellationToken);
	}
}

public class LeaveTypeDatabase(Func<DatabaseContext> databaseContextFactory)
{
	/// <summary>
	/// One database serves the tenant, so all its leave types go.
	/// </summary>
	public async Task DeleteAllForTenantAsync(CancellationToken cancellationToken)
	{
		await using var context = databaseContextFactory();
		// There is no filter here: every row in the leave types table is deleted.
		await context.LeaveTypes.ExecuteDeleteAsync(cancellationToken);
	}
}
