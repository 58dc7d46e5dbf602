/*
 * Keeps notification data in the database through EF Core: server e-mail accounts with the users
 * they notify, known e-mail addresses, per-user notifications, users' own e-mail accounts and
 * their automatic-notification settings. Each method makes its own DatabaseContext from the
 * factory and disposes it before returning, so calls share no tracked entities and each write is
 * saved within its own call. NotificationService implements both account interfaces, so one
 * instance can be handed out as either service.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using Oblatix.ManicTime.Shared.EntityFramework;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Notifications;

/// <summary>
/// An e-mail account that sends notifications, and the users who get them.
/// </summary>
public class ServerEmailAccountListItem
{
	[Key]
	public int Id { get; set; }

	public string? Email { get; set; }

	public string? TenantDbName { get; set; }

	public int VendorID { get; set; }

	public EmailNotificationSettings EmailNotificationSettings { get; set; } = new();
}

/// <summary>
/// Owned makes these settings part of the account entity rather than a separate entity; the
/// initializer on the account gives a new account an empty settings object, not null.
/// </summary>
[Owned]
public class EmailNotificationSettings
{
	public bool IsNotificationsEnabled { get; set; }

	/// <summary>
	/// User ids of the recipients; starts as an empty list.
	/// </summary>
	public List<int> RecieventUsers { get; set; } = [];
}

/// <summary>
/// An e-mail address known to the server, with the vendor it belongs to.
/// </summary>
public class UserEmailAccount
{
	[Key]
	public int Id { get; set; }

	public string? Email { get; set; }

	public string? VendorName { get; set; }
}

public class Notification
{
	[Key]
	public int Id { get; set; }

	public int UserId { get; set; }

	public string? Text { get; set; }
}

public interface IUserAccountService
{
	Task<int> AddEmailAccountAsync(int userId, string email, CancellationToken cancellationToken);

	Task<int> UpdateEmailAddressAsync(int emailAccountId, string email, int userId, CancellationToken cancellationToken);
}

public interface IEmailAccountService
{
	Task UpdateNotificationDetailsForAllTimelinesAsync(ServerUser user, int? emailAccountId, IEnumerable<ServerUser> userSources, CancellationToken cancellationToken);
}

/// <summary>
/// Users' notifications and e-mail accounts; it also serves as the account services it hands out.
/// </summary>
public class NotificationService(Func<DatabaseContext> databaseContextFactory) : IUserAccountService, IEmailAccountService
{
	public async Task<IEnumerable<ServerEmailAccountListItem>> GetEmailAccountListAsync(CancellationToken cancellationToken)
	{
		await using var context = databaseContextFactory();
		return await context.ServerEmailAccounts.ToListAsync(cancellationToken);
	}

	public async Task SaveEmailAccountAsync(ServerEmailAccountListItem account, CancellationToken cancellationToken)
	{
		await using var context = databaseContextFactory();
		// Update attaches the whole account as modified, so every column is written; with a
		// store-generated key, an account whose Id is still 0 is inserted instead.
		context.Update(account);
		await context.SaveChangesAsync(cancellationToken);
	}

	public async Task<UserEmailAccount> GetOrCreateUserEmailAccountAsync(string email, CancellationToken cancellationToken)
	{
		await using var context = databaseContextFactory();
		// An existing row with the same address is returned as is; only a miss adds a row.
		var account = await context.UserEmailAccounts.FirstOrDefaultAsync(a => a.Email == email, cancellationToken);
		if (account != null)
			return account;
		account = context.UserEmailAccounts.Add(new UserEmailAccount { Email = email }).Entity;
		// Saving fills in the generated Id before the new account is returned.
		await context.SaveChangesAsync(cancellationToken);
		return account;
	}

	/// <summary>
	/// The ids of the users who get notifications from the accounts with this address.
	/// </summary>
	public async Task<IEnumerable<int>> GetNotificationUsersNotHandlingProductivityReportSettingsAsync(string email, CancellationToken cancellationToken)
	{
		// Every account is loaded and then filtered in memory. Example: two accounts with this
		// address notifying [1, 2] and [2, 3] give [1, 2, 3].
		var accounts = await GetEmailAccountListAsync(cancellationToken);
		return accounts.Where(a => a.Email == email).SelectMany(a => a.EmailNotificationSettings.RecieventUsers).Distinct().ToList();
	}

	public async Task EmailAccountAddedAutomaticallyAsync(IEnumerable<int> userIds, int emailAccountId, string vendorName)
	{
		await using var context = databaseContextFactory();
		// One notification per id, all saved by the single SaveChanges below; an id given twice
		// gets two notifications.
		context.Notifications.AddRange(userIds.Select(userId => new Notification
		{
			UserId = userId,
			Text = $"E-mail account {emailAccountId} ({vendorName}) was added automatically."
		}));
		await context.SaveChangesAsync();
	}

	public async Task<IEnumerable<ServerUser>> GetUserSourcesAsync(CancellationToken cancellationToken)
	{
		await using var context = databaseContextFactory();
		return await context.ServerUsers.ToListAsync(cancellationToken);
	}

	public async Task DeleteAllForUser(int userId, CancellationToken cancellationToken)
	{
		await using var context = databaseContextFactory();
		// ExecuteDeleteAsync runs one DELETE in the database without loading the rows.
		await context.Notifications.Where(n => n.UserId == userId).ExecuteDeleteAsync(cancellationToken);
	}

	/// <summary>
	/// Adds the address to the user's e-mail accounts and returns the new account's key.
	/// </summary>
	public async Task<int> AddEmailAccountAsync(int userId, string email, CancellationToken cancellationToken)
	{
		await using var context = databaseContextFactory();
		var account = context.EmailAccounts.Add(new EmailAccountEntry { UserId = userId, Value = email }).Entity;
		await context.SaveChangesAsync(cancellationToken);
		// The key is read after saving, once the database has assigned it.
		return account.Key;
	}

	/// <summary>
	/// Gives the user's e-mail account the new address and returns the account's key.
	/// </summary>
	public async Task<int> UpdateEmailAddressAsync(int emailAccountId, string email, int userId, CancellationToken cancellationToken)
	{
		await using var context = databaseContextFactory();
		// Filtering on the user as well as the key leaves another user's account unchanged; the
		// given id is returned even when no row matched.
		await context.EmailAccounts.Where(a => a.Key == emailAccountId && a.UserId == userId)
			.ExecuteUpdateAsync(s => s.SetProperty(a => a.Value, email), cancellationToken);
		return emailAccountId;
	}

	/// <summary>
	/// Sends the user's automatic notifications to the given account, or to their primary one.
	/// </summary>
	public async Task UpdateNotificationDetailsForAllTimelinesAsync(ServerUser user, int? emailAccountId, IEnumerable<ServerUser> userSources, CancellationToken cancellationToken)
	{
		await using var context = databaseContextFactory();
		// With no account given, the user's primary account is used; if the user has none, the id
		// stays null and null is stored.
		emailAccountId ??= (await context.EmailAccounts.FirstOrDefaultAsync(a => a.UserId == user.UserId && a.IsPrimary, cancellationToken))?.Key;
		var settings = await context.AutomaticNotificationsSettings.FindAsync([user.UserId], cancellationToken);
		// Adds the user's settings row on first use, otherwise changes the tracked row, which the
		// save below writes.
		if (settings == null)
			context.AutomaticNotificationsSettings.Add(new AutomaticNotificationsSettings { UserId = user.UserId, EmailAccountId = emailAccountId });
		else
			settings.EmailAccountId = emailAccountId;
		await context.SaveChangesAsync(cancellationToken);
	}
}
