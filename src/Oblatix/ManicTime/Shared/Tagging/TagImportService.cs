/*
 * Copies one timeline's tag items onto another within a single database context, then saves all
 * changes at once.
 */
using Microsoft.EntityFrameworkCore;
using Oblatix.ManicTime.Shared.EntityFramework;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.Tagging;

public class TagImportService(Func<DatabaseContext> databaseContextFactory)
{
    /// <summary>
    /// Copies the source's tag items into the target, owned by the target's owner; the source
    /// keeps its own. Saved in one go.
    /// </summary>
    public async Task ImportFromTimelineAsync(Timeline target, Timeline source, TagMode mode, CancellationToken cancellationToken)
    {
        await using DatabaseContext databaseContext = databaseContextFactory.Invoke();
        List<TimelineSegmentEntity> imported = await databaseContext.TimelineSegments
            .Where(ts => ts.TimelineKey == source.TimelineKey).ToListAsync(cancellationToken).ConfigureAwait(false);
        // Only Override removes target items; for any other value, the copies are added beside the
        // existing items.
        if (mode == TagMode.Override)
        {
            List<TimelineSegmentEntity> existing = await databaseContext.TimelineSegments
                .Where(ts => ts.TimelineKey == target.TimelineKey).ToListAsync(cancellationToken).ConfigureAwait(false);
            // Uses a half-open overlap test. For example, a target item from 10:00 to 11:00 is
            // removed by an import from 10:30 to 12:00, but kept for one from 11:00 to 12:00.
            databaseContext.TimelineSegments.RemoveRange(existing.Where(e =>
                imported.Any(i => e.StartTime < i.EndTime && i.StartTime < e.EndTime)));
        }

        // New entities leave Id unset so the database assigns it; the times and tags are copied
        // unchanged.
        databaseContext.TimelineSegments.AddRange(imported.Select(i => new TimelineSegmentEntity
        {
            IUserId = target.OwnerId,
            TimelineKey = target.TimelineKey,
            StartTime = i.StartTime,
            EndTime = i.EndTime,
            Tags = i.Tags
        }));
        // Removals and additions go through one SaveChanges, so a failure stores none of them.
        await databaseContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }
}
