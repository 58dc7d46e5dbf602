/*
 * Serves timeline reads and deletes, plus per-user email and notification-settings lookups, on one
 * short-lived database context per call. The results are detached once that context is disposed.
 * Deletion removes the tag items and the timeline row with set-based deletes, then writes a log
 * line.
 */
using Microsoft.EntityFrameworkCore;
using Oblatix.ManicTime.Shared.EntityFramework;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.Timelines;

public class TimelineService(Func<DatabaseContext> databaseContextFactory) : ITimelineService
{
    public async Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken)
    {
        await using DatabaseContext databaseContext = databaseContextFactory.Invoke();
        // Find takes the key values as an array and returns null when no timeline has that key.
        return await databaseContext.Timelines.FindAsync([timelineKey], cancellationToken).ConfigureAwait(false);
    }

    public async Task<IEnumerable<Timeline>> GetTimelinesAsync(CancellationToken cancellationToken)
    {
        await using DatabaseContext databaseContext = databaseContextFactory.Invoke();
        return await databaseContext.Timelines.ToListAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes the timeline with its tag items and logs why.
    /// </summary>
    public async Task DeleteTimelineAsync(string timelineKey, string reason, int? deletedByUserId = null, CancellationToken cancellationToken = default)
    {
        await using DatabaseContext databaseContext = databaseContextFactory.Invoke();
        // Tag items are deleted before their timeline row; each delete runs at once, outside
        // SaveChanges.
        await databaseContext.TimelineSegments.Where(ts => ts.TimelineKey == timelineKey)
            .ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
        await databaseContext.Timelines.Where(t => t.TimelineKey == timelineKey)
            .ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
        // For example, key "k", reason "x" and user 5 give "Timeline k deleted: x (user 5)". The
        // line is logged even when no timeline had that key.
        ApplicationLog.WriteInfo($"Timeline {timelineKey} deleted: {reason}" + (deletedByUserId == null ? "" : $" (user {deletedByUserId})"));
    }

    public IEnumerable<EmailAccountEntry> GetEmailAccounts(int userId)
    {
        using DatabaseContext databaseContext = databaseContextFactory.Invoke();
        // ToList runs the query while the context is still open; the context is disposed when the
        // method returns.
        return databaseContext.EmailAccounts.Where(e => e.UserId == userId).ToList();
    }

    /// <summary>
    /// A user who never saved these settings gets empty ones.
    /// </summary>
    public AutomaticNotificationsSettings GetUserAutomaticNotificationsSettings(int userId)
    {
        using DatabaseContext databaseContext = databaseContextFactory.Invoke();
        // The user id is the key, and the database does not generate it. The fallback object is
        // only returned, never stored.
        return databaseContext.AutomaticNotificationsSettings.Find(userId)
            ?? new AutomaticNotificationsSettings { UserId = userId };
    }
}
