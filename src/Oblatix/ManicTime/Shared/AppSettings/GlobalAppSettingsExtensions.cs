/*
 * Typed accessors over the settings snapshot and updater, each bound to one fixed key; several
 * return an off or empty value in place of null, and the setters replace a key's whole value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.Screenshots.Settings;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Typed accessors, each reading or writing one key. Relative folders resolve against the current
/// directory, which the host sets to the program's folder.
/// </summary>
public static class GlobalAppSettingsExtensions
{
    /// <summary>
    /// Path.GetFullPath throws on null, so this fails when the key is absent; e.g. "data" resolves
    /// to the data subfolder of the current directory.
    /// </summary>
    public static string DataDir(this IGlobalAppSettingsSnapshot settings) => Path.GetFullPath(settings.Get<string>("DataDir"));

    public static string LogsDir(this IGlobalAppSettingsSnapshot settings) => Path.GetFullPath(settings.Get<string>("LogsDir"));

    public static DateTime? MinActivityDate(this IGlobalAppSettingsSnapshot settings) => settings.Get<DateTime?>("MinActivityDate");

    public static string AuthenticationType(this IGlobalAppSettingsSnapshot settings) => settings.Get<string>("AuthenticationType");

    /// <summary>
    /// An absent key reads as false through default(bool).
    /// </summary>
    public static bool MultitenancyEnabled(this IGlobalAppSettingsSnapshot settings) => settings.Get<bool>("MultitenancyEnabled");

    /// <summary>Screenshots are off until settings are saved.</summary>
    public static ScreenshotsSettings GetScreenshotsSettings(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<ScreenshotsSettings>("Screenshots") ?? new ScreenshotsSettings(false, null, null, null, false);

    public static void SetScreenshotsSettings(this IGlobalAppSettingsUpdater updater, ScreenshotsSettings screenshotsSettings) =>
        updater.Set("Screenshots", screenshotsSettings);

    /// <summary>Changes only the flag; the folder and retention days stay.</summary>
    public static void SetScreenshotsEnabled(this IGlobalAppSettingsUpdater updater, bool enabled)
    {
        // Read through the updater, so a value in the updater's scope wins over the global one.
        var screenshotsSettings = updater.Get<ScreenshotsSettings>("Screenshots");
        // The second and fourth values are carried over, and the third and fifth become null and
        // false; with nothing stored, the carried values are null too.
        updater.SetScreenshotsSettings(new ScreenshotsSettings(enabled, screenshotsSettings?.Dir, null, screenshotsSettings?.KeepDays, false));
    }

    public static DeploymentFileDto GetDeploymentContent(this IGlobalAppSettingsSnapshot settings) => settings.Get<DeploymentFileDto>("DeploymentContent");

    /// <summary>
    /// The wrapper is made even when the key is absent, and its DeserializeGlobal then gives null.
    /// </summary>
    public static ClientSettingsValue GetClientSettings(this IGlobalAppSettingsSnapshot settings) => new(settings.Get<JToken>("ClientSettings"));

    /// <summary>
    /// An absent key gives a fresh empty list; changes to the returned list are stored only by
    /// passing it to SetWorkTimeCustomWorkTime.
    /// </summary>
    public static List<CustomWorkTimeSettings> GetWorkTimeCustomWorkTime(this IGlobalAppSettingsUpdater updater) =>
        updater.Get<List<CustomWorkTimeSettings>>("WorkTimeCustomWorkTime") ?? [];

    public static void SetWorkTimeCustomWorkTime(this IGlobalAppSettingsUpdater updater, List<CustomWorkTimeSettings> customWorkTimes) =>
        updater.Set("WorkTimeCustomWorkTime", customWorkTimes);
}
