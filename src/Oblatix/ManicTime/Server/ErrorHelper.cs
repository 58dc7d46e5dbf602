/*
 * Builds an error message for a failure on a timeline, adding the timeline key, owner display
 * name, device name and schema type name when the timeline can be looked up. The lookup runs in a
 * private helper that logs and swallows its own errors and returns null. Building the message
 * therefore never fails because of the lookup, and falls back to the bare key instead.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server
{
    public class ErrorHelper
    {
        private readonly ITimelineService _timelineService;
        private readonly IUserDatabase _userDatabase;

        public ErrorHelper(ITimelineService timelineService, IUserDatabase userDatabase)
        {
            _timelineService = timelineService;
            _userDatabase = userDatabase;
        }

        public async Task<string> CreateTimelineErrorMessageAsync(Exception ex, string timelineKey, CancellationToken cancellationToken)
        {
            Tuple<string, string, string, string> timelineInfo = await CreateTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            if (timelineInfo == null)
            {
                // Reached when the timeline is missing or any step of the lookup threw.
                return $"Error on timeline {timelineKey}. {ex}";
            }

            return $"Error on timeline {timelineInfo.Item1}, {timelineInfo.Item2}, {timelineInfo.Item3}, {timelineInfo.Item4}. {ex}";
        }

        private async Task<Tuple<string, string, string, string>> CreateTimelineAsync(string timelineKey, CancellationToken cancellationToken)
        {
            try
            {
                Timeline timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
                if (timeline == null)
                {
                    return null;
                }

                ServerUser[] users = await _userDatabase.GetUsersAsync(cancellationToken, new[] { timeline.OwnerId }).ConfigureAwait(false);
                // SingleOrDefault gives null when no user comes back, which yields an empty owner
                // name. More than one match throws, and the catch below logs it and returns null.
                ServerUser owner = users.SingleOrDefault();
                return Tuple.Create(
                    timelineKey,
                    owner == null ? "" : owner.DisplayName,
                    timeline.GetDeviceDisplayName(null),
                    timeline.Schema.Type.Name);
            }
            catch (Exception ex)
            {
                // Cancellation also lands here and is logged, rather than reaching the caller.
                ApplicationLog.WriteError(ex);
                return null;
            }
        }
    }
}
