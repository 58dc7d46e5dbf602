/*
 * Merges one timeline into its owner's server tag timeline and then deletes the source. After the
 * EditTimelines check it loads the source, finds the server tag timeline of the source's owner,
 * and refuses when both are the same timeline. Tags are imported in Override mode while the target
 * is locked for update, then the source is deleted under its own lock. Each lock waits up to ten
 * seconds and is released by its using block before the next one is taken.
 */
using Autofac;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines
{
	public class MyTimelinesControllerService
	{
		private readonly ITimelineService _timelineService;
		private readonly ServerTagTimelineService _serverTagTimelineService;
		private readonly TagImportService _tagImportService;
		private readonly TimelineLockService _timelineLockService;
		private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

		public MyTimelinesControllerService(
			ITimelineService timelineService,
			ServerTagTimelineService serverTagTimelineService,
			TagImportService tagImportService,
			TimelineLockService timelineLockService,
			IAuthorizationTokenAccessor authorizationTokenAccessor)
		{
			_timelineService = timelineService;
			_serverTagTimelineService = serverTagTimelineService;
			_tagImportService = tagImportService;
			_timelineLockService = timelineLockService;
			_authorizationTokenAccessor = authorizationTokenAccessor;
		}

		public async Task MergeTimelineIntoServerTagTimelineAsync(string sourceTimelineKey, CancellationToken cancellationToken)
		{
			_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTimelines);

			Timeline? sourceTimeline = await _timelineService.GetTimelineAsync(sourceTimelineKey, CancellationToken.None).ConfigureAwait(false);
			if (sourceTimeline == null)
				throw new NotFoundException($"Timeline {sourceTimelineKey} not found!");

			Timeline? serverTagTimeline = await _serverTagTimelineService.GetServerTagTimelineAsync(sourceTimeline.OwnerId, cancellationToken).ConfigureAwait(false);
			if (serverTagTimeline == null)
				throw new OperationValidationException($"Server tag timeline for user {sourceTimeline.OwnerId} not found!");

			// Without this check the import would read and write the same timeline, and the delete
			// would then remove the owner's server tag timeline.
			if (serverTagTimeline.TimelineKey == sourceTimeline.TimelineKey)
				throw new OperationValidationException($"Cannot merge same timeline!");

			// Only one timeline is locked at a time, because this lock is released before the
			// source is locked.
			using (await _timelineLockService.LockTimelineForUpdateAsync(serverTagTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
				await _tagImportService.ImportFromTimelineAsync(serverTagTimeline, sourceTimeline, TagMode.Override, cancellationToken).ConfigureAwait(false);

			// The delete runs only after the import has finished without throwing, so a failed
			// import leaves the source timeline in place.
			using (await _timelineLockService.LockTimelineForUpdateAsync(sourceTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
				await _timelineService.DeleteTimelineAsync(sourceTimeline.TimelineKey, "Merged into server tag timeline", null, cancellationToken).ConfigureAwait(false);
		}
	}
}
