/*
 * Removes a user's data from the server. Delete marks the user record as deleted and then clears
 * references to it. The other two methods remove that user's custom work-time entries from the app
 * settings and delete the timelines the user created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using System.Threading;

namespace Oblatix.ManicTime.Server.Users {
	public partial class UserService : IUserService {
		public async Task Delete(int userId, CancellationToken cancellationToken) {
			using var profiler = Profiler.Task($"{nameof(UserService)}.{nameof(Delete)}");
			// SingleOrDefault gives null when no user matches, and it throws if more than one user
			// matches.
			var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			var user = users.SingleOrDefault();
			// A missing or already-deleted user does nothing, so calling this again on the same
			// user is a no-op.
			if (user != null && !user.Deleted) {
				// The saved record replaces the local one, so reference removal works on the
				// stored state.
				user = await _userDatabase.SaveAsync(user.Delete(), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
				await RemoveAllUserReferencesAsync(user, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			}
		}

		public async Task RemoveUserCustomWorkTimes(int userId, CancellationToken cancellationToken) {
			var snapshot = _globalAppSettings.GetSnapshot();
			// With OpenIdConnect and multitenancy both on, the plain updater is used; with any
			// other combination, the global-scope updater is used.
			var globalAppSettingsUpdater = snapshot.AuthenticationType() == "OpenIdConnect" && snapshot.MultitenancyEnabled()
				? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None)
				: await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);

			try {
				List<CustomWorkTimeSettings> customWorkTimes = globalAppSettingsUpdater.GetWorkTimeCustomWorkTime();
				// ToArray collects the matches before RemoveRange changes the list being filtered.
				CustomWorkTimeSettings[] itemsToRemove = customWorkTimes.Where(item => item.UserId == userId).ToArray();
				// Nothing is committed when the user has no custom work times.
				if (itemsToRemove.Any()) {
					customWorkTimes.RemoveRange(itemsToRemove);

					globalAppSettingsUpdater.SetWorkTimeCustomWorkTime(customWorkTimes);
					await globalAppSettingsUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
				}
			} finally {
				// The updater is disposed even when the commit throws.
				globalAppSettingsUpdater?.Dispose();
			}
		}

		public async Task RemoveAllTimelines(int userId, CancellationToken cancellationToken) {
			var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
			// Timelines are deleted one at a time, in order, and each deletion is tagged
			// "DeleteUser".
			foreach (var timeline in timelines.Where(item => item.CreatedByUserId == userId)) {
				await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, "DeleteUser", cancellationToken: cancellationToken).ConfigureAwait(false);
			}
		}
	}
}
