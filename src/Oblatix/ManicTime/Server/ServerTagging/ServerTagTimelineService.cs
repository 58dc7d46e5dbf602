using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.ServerTagging;

public class ServerTagTimelineService(ITimelineService timelineService)
{
    /// <summary>
    /// Schema type name of the timelines that hold tags kept on the server.
    /// </summary>
    public const string SchemaName = "ServerTags";

    /// <summary>
    /// The user's own server tag timeline, or null when the user has none.
    /// </summary>
    public async Task<Timeline> GetServerTagTimelineAsync(int userId, CancellationToken cancellationToken)
    {
        IEnumerable<Timeline> timelines = await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
        return timelines.FirstOrDefault(t => t.OwnerId == userId && t.Schema?.Type?.Name == SchemaName);
    }
}
