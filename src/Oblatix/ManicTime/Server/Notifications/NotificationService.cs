using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using Oblatix.ManicTime.Shared.EntityFramework;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Notifications;

/// <summary>
/// An e-mail account that sends notifications, and the users who get them.
/// </summary>
public class ServerEmailAccountListItem
{
	[Key]
	public int Id { get; set; }

	public string Email { get; set; }

	public string TenantDbName { get; set; }

	public int VendorID { get; set; }

	public EmailNotificationSettings EmailNotificationSettings { get; set; } = new();
}

[Owned]
public class EmailNotificationSettings
{
	public bool IsNotificationsEnabled { get; set; }

	public List<int> RecieventUsers { get; set; } = [];
}

/// <summary>
/// An e-mail address of a user.
/// </summary>
public class UserEmailAccount
{
	[Key]
	public int Id { get; set; }

	public int UserId { get; set; }

	public string Email { get; set; }

	public string VendorName { get; set; }
}

public class Notification
{
	[Key]
	public int Id { get; set; }

	public int UserId { get; set; }

	public string Text { get; set; }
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
		return await context.EmailAccounts.ToListAsync(cancellationToken);
	}

	public async Task SaveEmailAccountAsync(ServerEmailAccountListItem account, CancellationToken cancellationToken)
	{
		await using var context = databaseContextFactory();
		context.Update(account);
		await context.SaveChangesAsync(cancellationToken);
	}

	public async Task<UserEmailAccount> GetOrCreateUserEmailAccountAsync(string email, CancellationToken cancellationToken)
	{
		await using var context = databaseContextFactory();
		var account = await context.UserEmailAccounts.FirstOrDefaultAsync(a => a.Email == email, cancellationToken);
		if (account != null)
			return account;
		account = context.UserEmailAccounts.Add(new UserEmailAccount { Email = email }).Entity;
		await context.SaveChangesAsync(cancellationToken);
		return account;
	}

	/// <summary>
	/// The ids of the users who get notifications from the accounts with this address.
	/// </summary>
	public async Task<IEnumerable<int>> GetNotificationUsersNotHandlingProductivityReportSettingsAsync(string email, CancellationToken cancellationToken)
	{
		var accounts = await GetEmailAccountListAsync(cancellationToken);
		return accounts.Where(a => a.Email == email).SelectMany(a => a.EmailNotificationSettings.RecieventUsers).Distinct().ToList();
	}

	public async Task EmailAccountAddedAutomaticallyAsync(IEnumerable<int> userIds, int emailAccountId, string vendorName)
	{
		await using var context = databaseContextFactory();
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
		await context.Notifications.Where(n => n.UserId == userId).ExecuteDeleteAsync(cancellationToken);
	}

	public async Task<int> AddEmailAccountAsync(int userId, string email, CancellationToken cancellationToken)
	{
		await using var context = databaseContextFactory();
		var account = context.UserEmailAccounts.Add(new UserEmailAccount { UserId = userId, Email = email }).Entity;
		await context.SaveChangesAsync(cancellationToken);
		return account.Id;
	}

	/// <summary>
	/// Gives the account the new address and returns the id of the user it belongs to.
	/// </summary>
	public async Task<int> UpdateEmailAddressAsync(int emailAccountId, string email, int userId, CancellationToken cancellationToken)
	{
		await using var context = databaseContextFactory();
		await context.UserEmailAccounts.Where(a => a.Id == emailAccountId)
			.ExecuteUpdateAsync(s => s.SetProperty(a => a.Email, email).SetProperty(a => a.UserId, userId), cancellationToken);
		return userId;
	}

	/// <summary>
	/// Gives the user's e-mail accounts (or only the given one) the user's current address.
	/// </summary>
	public async Task UpdateNotificationDetailsForAllTimelinesAsync(ServerUser user, int? emailAccountId, IEnumerable<ServerUser> userSources, CancellationToken cancellationToken)
	{
		await using var context = databaseContextFactory();
		await context.UserEmailAccounts.Where(a => a.UserId == user.UserId && (emailAccountId == null || a.Id == emailAccountId))
			.ExecuteUpdateAsync(s => s.SetProperty(a => a.Email, user.Email), cancellationToken);
	}
}
