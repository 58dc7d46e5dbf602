using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Screenshots;

public class ScreenshotsDiagnosticsService(GlobalAppSettings globalAppSettings)
{
	/// <summary>
	/// Deletes the user's folder in the screenshots folder, if there is one.
	/// </summary>
	public Task DeleteScreenshotsForUserAsync(string userId, CancellationToken cancellationToken)
	{
		var screenshotsDir = globalAppSettings.GetSnapshot().GetScreenshotsSettings()?.Dir;
		if (!string.IsNullOrEmpty(screenshotsDir) && Directory.Exists(Path.Combine(screenshotsDir, userId)))
			Directory.Delete(Path.Combine(screenshotsDir, userId), recursive: true);
		return Task.CompletedTask;
	}
}
