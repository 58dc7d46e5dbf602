/*
 * Reads and writes ServerUser rows through Entity Framework, opening a new DatabaseContext from
 * the factory on every call and disposing it when the call ends. Reads are untracked; SaveAsync
 * attaches the given instance again. Id lookups and full listings go through the filtered GetAsync
 * with a query that includes archived and deleted users; a caller's own UserDatabaseQuery leaves
 * them out by default.
 */
using Microsoft.EntityFrameworkCore;
using Oblatix.ManicTime.Shared.EntityFramework;

namespace Oblatix.ManicTime.Shared.Users;

public class UserDatabase(Func<DatabaseContext> databaseContextFactory) : IUserDatabase
{
	/// <summary>
	/// Lifts both default exclusions, so id lookups and full listings also return archived users
	/// and users marked as deleted.
	/// </summary>
	private static readonly UserDatabaseQuery Everyone = UserDatabaseQuery.All with { IncludeArchived = true, IncludeMarkedAsDeleted = true };

	public async Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken)
	{
		await using var databaseContext = databaseContextFactory();
		// Each filter that is set narrows the query further; a null UserIds or UserType skips its
		// filter, and the query runs as one database call at ToArrayAsync.
		IQueryable<ServerUser> users = databaseContext.ServerUsers.AsNoTracking();
		if (query.UserIds != null)
			users = users.Where(u => query.UserIds.Contains(u.Id));
		// UserKey is matched only together with UserType, so a query with a key but no type is not
		// filtered by key.
		if (query.UserType != null)
			users = users.Where(u => u.UserType == query.UserType && u.UserKey == query.UserKey);
		if (!query.IncludeArchived)
			users = users.Where(u => !u.Archived);
		if (!query.IncludeMarkedAsDeleted)
			users = users.Where(u => !u.Deleted);
		return await users.ToArrayAsync(cancellationToken);
	}

	/// <summary>
	/// Gives null when no row has the id, and still finds archived and deleted rows because
	/// Everyone is used.
	/// </summary>
	public async Task<ServerUser> GetAsync(int userId, CancellationToken cancellationToken) =>
		(await GetUsersAsync(cancellationToken, userId)).SingleOrDefault();

	public Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds) =>
		GetAsync(Everyone.WithUserIds(userIds), cancellationToken);

	public Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken) => GetAsync(Everyone, cancellationToken);

	public async Task<IEnumerable<ServerUser>> GetAllAsync(CancellationToken cancellationToken) => await GetAllUsersAsync(cancellationToken);

	public async Task<ServerUser> GetByUsernameAsync(string username, CancellationToken cancellationToken)
	{
		await using var databaseContext = databaseContextFactory();
		return await databaseContext.ServerUsers.AsNoTracking().FirstOrDefaultAsync(u => u.Username == username, cancellationToken);
	}

	public async Task<ServerUser> GetByEmailAsync(string email, CancellationToken cancellationToken)
	{
		await using var databaseContext = databaseContextFactory();
		return await databaseContext.ServerUsers.AsNoTracking().FirstOrDefaultAsync(u => u.Email == email, cancellationToken);
	}

	public async Task<int?> GetUserIdByUsernameAsync(string username, CancellationToken cancellationToken) =>
		(await GetByUsernameAsync(username, cancellationToken))?.Id;

	/// <summary>
	/// Grouping runs in memory and ignores case, so users named Ann and ann are both returned, a
	/// unique name is not, and rows with no user name are skipped.
	/// </summary>
	public async Task<IEnumerable<ServerUser>> GetDuplicateUsernamesAsync(CancellationToken cancellationToken) =>
		(await GetAllUsersAsync(cancellationToken))
			.Where(u => u.Username != null)
			.GroupBy(u => u.Username, StringComparer.OrdinalIgnoreCase)
			.Where(g => g.Count() > 1)
			.SelectMany(g => g);

	public async Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken)
	{
		await using var databaseContext = databaseContextFactory();
		// Update adds a user whose Id is not set yet and overwrites the one that has it.
		databaseContext.ServerUsers.Update(user);
		await databaseContext.SaveChangesAsync(cancellationToken);
		// The same instance comes back, and for a new user Entity Framework has set its generated
		// Id by this point.
		return user;
	}

	public Task<ServerUser> UpdateAsync(ServerUser user, CancellationToken cancellationToken) => SaveAsync(user, cancellationToken);

	public Task<ServerUser> UpdateAsync(ServerUser user, object modification, CancellationToken cancellationToken) =>
		SaveAsync(user, cancellationToken);

	public async Task RenameUsernameAsync(string oldUsername, string newUsername, CancellationToken cancellationToken)
	{
		await using var databaseContext = databaseContextFactory();
		// A single UPDATE statement renames every row with the old name without loading any
		// entity; when no row matches, nothing changes.
		await databaseContext.ServerUsers.Where(u => u.Username == oldUsername)
			.ExecuteUpdateAsync(s => s.SetProperty(u => u.Username, newUsername), cancellationToken);
	}

	public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
	{
		await using var databaseContext = databaseContextFactory();
		// Removes the row itself, unlike ServerUser.Delete, which only marks the user and needs a
		// save.
		await databaseContext.ServerUsers.Where(u => u.Id == userId).ExecuteDeleteAsync(cancellationToken);
	}
}
