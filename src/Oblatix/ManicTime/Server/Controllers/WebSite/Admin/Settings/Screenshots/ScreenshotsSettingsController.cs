/*
 * Serves the admin page that reads and changes the global screenshot settings. Both actions first
 * assert the EditScreenshotsSettings operation on the caller's token. When the authentication type
 * is OpenIdConnect, the read returns only the enabled flag and the write returns without changing
 * anything. Otherwise each write opens a global-scope updater, sets values on it and commits it.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Screenshots.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Screenshots;

[Route("ui-api/screenshotsSettings")]

[Authorize]
public class ScreenshotsSettingsController(
	IAuthorizationTokenAccessor authorizationTokenAccessor,
	IGlobalAppSettingsSnapshot appSettingsSnapshot,
	GlobalAppSettings globalAppSettings) : Controller
{
	[HttpGet("")]
	public ScreenshotsSettingsViewModel GetScreenshotsSettings(CancellationToken cancellationToken)
	{
		var snapshot = globalAppSettings.GetSnapshot();
		authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotsSettings);
		var settings = snapshot.GetScreenshotsSettings();

		// Under OpenIdConnect, KeepDays and Dir are left null in the returned model.
		if (snapshot.AuthenticationType() == "OpenIdConnect") {
			return new ScreenshotsSettingsViewModel
			{
				Enabled = settings.Enabled
			};
		}
		return new ScreenshotsSettingsViewModel
		{
			Enabled = settings.Enabled,
			KeepDays = settings.KeepDays,
			Dir = settings.Dir
		};
	}

	[HttpPost("")]
	public async Task SaveScreenshotsSettings(
		bool screenshotsEnabled,
		string path,
		bool isPathDefault,
		int? daysLimitValue)
	{
		authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotsSettings);

		// This check reads the injected snapshot, while the GET action takes a fresh snapshot from
		// globalAppSettings.
		if (appSettingsSnapshot.AuthenticationType() == "OpenIdConnect") {
			return;
		}
		// Enabling replaces the whole settings record: a default path is stored as null, and a
		// null days limit passes through unchanged.
		if (screenshotsEnabled)
		{
			// CancellationToken.None means an aborted request cannot interrupt the update or the
			// commit.
			using var updater = await globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
			updater.SetScreenshotsSettings(new ScreenshotsSettings(
				screenshotsEnabled,
				isPathDefault ? null : path,
				null, daysLimitValue, true));
			await updater.CommitAsync(CancellationToken.None);
		}
		else
		{
			using var updater = await globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
			// Disabling changes only the enabled flag, so the stored path and days limit are kept.
			updater.SetScreenshotsEnabled(screenshotsEnabled);
			await updater.CommitAsync(CancellationToken.None);
		}
	}
}
