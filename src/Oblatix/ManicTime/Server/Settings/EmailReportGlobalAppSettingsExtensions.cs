/*
 * Strips one user's e-mail report jobs from the job list kept under a single settings key, writing
 * the list back and logging the count only when something was removed.
 */
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Settings;

public static class EmailReportGlobalAppSettingsExtensions
{
	const string EmailReportsKey = "EmailReports";

	/// <summary>
	/// Drops the user's e-mail report jobs from the settings the updater edits.
	/// </summary>
	public static void CollectUserEmailReportGarbage(IGlobalAppSettingsUpdater updater, int userId, ILogger logger, TimeProvider timeProvider)
	{
		var jobs = updater.Get<List<EmailReportJob>>(EmailReportsKey);
		// A missing list gives 0; e.g. jobs of users 3, 5, 3 with userId 3 remove 2.
		var removed = jobs?.RemoveAll(job => job.UserId == userId) ?? 0;
		if (removed == 0)
			return;
		updater.Set(EmailReportsKey, jobs);
		logger.LogInformation("{Count} e-mail report jobs of user {UserId} removed at {Time}", removed, userId, timeProvider.GetUtcNow());
	}

	public record EmailReportJob(int UserId);
}
