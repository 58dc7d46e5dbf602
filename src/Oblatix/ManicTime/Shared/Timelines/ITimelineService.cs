/*
 * Reads and deletes timelines, and reads a user's email accounts and automatic-notification
 * settings.
 */
namespace Oblatix.ManicTime.Shared.Timelines;

public interface ITimelineService
{
    Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);
    Task<IEnumerable<Timeline>> GetTimelinesAsync(CancellationToken cancellationToken);
    Task DeleteTimelineAsync(string timelineKey, string reason, int? deletedByUserId = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// The two user lookups are synchronous, unlike the timeline methods.
    /// </summary>
    IEnumerable<EmailAccountEntry> GetEmailAccounts(int userId);
    AutomaticNotificationsSettings GetUserAutomaticNotificationsSettings(int userId);
}
