/*
 * Stores annual leave rows. Each method opens its own context from the factory and disposes it on
 * return.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using Oblatix.ManicTime.Shared.EntityFramework;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

public class AnnualLeave
{
	[Key]
	public int Id { get; set; }

	public int UserId { get; set; }
}

public class AnnualLeaveDatabase(Func<DatabaseContext> databaseContextFactory)
{
	public async Task<IEnumerable<AnnualLeave>> GetAllAsync(CancellationToken cancellationToken)
	{
		await using var context = databaseContextFactory();
		return await context.AnnualLeaves.ToListAsync(cancellationToken);
	}

	public async Task DeleteAsync(int id, CancellationToken cancellationToken)
	{
		await using var context = databaseContextFactory();
		// Deletes in the database without loading any rows. An unknown id deletes nothing and does
		// not throw.
		await context.AnnualLeaves.Where(l => l.Id == id).ExecuteDeleteAsync(cancellationToken);
	}
}
