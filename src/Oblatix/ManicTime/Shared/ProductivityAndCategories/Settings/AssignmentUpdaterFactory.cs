/*
 * Builds helpers that change a user's block times and the stored productivity assignments. The
 * block-time updater deletes straight in the database on each call. The assignment updater loads
 * every assignment into one tracked context and stages removals in memory. It writes them only on
 * CommitAsync and must be disposed, because it owns that context.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using Oblatix.ManicTime.Shared.EntityFramework;

namespace Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;

public class ProductivityAssignment
{
	[Key]
	public int Id { get; set; }

	public int CategoryOwnerUserId { get; set; }
}

/// <summary>
/// A stretch of time in which a user's usage is not recorded.
/// </summary>
public class BlockTime
{
	[Key]
	public int Id { get; set; }

	public int UserId { get; set; }
}

public class AssignmentUpdaterFactory(Func<DatabaseContext> databaseContextFactory)
{
	public BlockTimesUpdater CreateUpdater(int userId) => new(databaseContextFactory, userId);

	public async Task<ProductivityAssignmentUpdater> CreateAsync(CancellationToken cancellationToken)
	{
		// The context is not disposed here, because the updater takes it over and disposes it.
		var context = databaseContextFactory();
		// Loading fills Local, which DeleteAll and DeleteRange filter; rows that were never loaded
		// could not be removed.
		await context.ProductivityAssignments.LoadAsync(cancellationToken);
		return new ProductivityAssignmentUpdater(context);
	}
}

public class BlockTimesUpdater(Func<DatabaseContext> databaseContextFactory, int userId)
{
	public async Task ClearBlockTimesAsync(CancellationToken cancellationToken)
	{
		await using var context = databaseContextFactory();
		// ExecuteDeleteAsync runs one DELETE at once, with no change tracking and no SaveChanges.
		await context.BlockTimes.Where(b => b.UserId == userId).ExecuteDeleteAsync(cancellationToken);
	}
}

/// <summary>
/// Edits the stored productivity assignments; nothing is written before CommitAsync.
/// </summary>
public class ProductivityAssignmentUpdater(DatabaseContext context) : IDisposable
{
	/// <summary>
	/// ToList copies Local first, because removed entities drop out of Local and would change the
	/// collection during enumeration.
	/// </summary>
	public void DeleteAll() => context.ProductivityAssignments.RemoveRange(context.ProductivityAssignments.Local.ToList());

	public void DeleteRange(Func<ProductivityAssignment, bool> predicate) =>
		context.ProductivityAssignments.RemoveRange(context.ProductivityAssignments.Local.Where(predicate).ToList());

	public Task CommitAsync(CancellationToken cancellationToken) => context.SaveChangesAsync(cancellationToken);

	public void Dispose() => context.Dispose();
}
