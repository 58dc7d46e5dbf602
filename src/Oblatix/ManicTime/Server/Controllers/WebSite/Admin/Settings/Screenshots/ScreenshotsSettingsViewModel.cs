/*
 * Carries the screenshot settings returned to the admin page.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Screenshots;

public class ScreenshotsSettingsViewModel
{
	public bool Enabled { get; set; }
	public string? Dir { get; set; }
	public int? KeepDays { get; set; }
}
