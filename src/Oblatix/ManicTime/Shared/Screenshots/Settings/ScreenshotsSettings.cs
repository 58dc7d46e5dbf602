namespace Oblatix.ManicTime.Shared.Screenshots.Settings;

public class ScreenshotsSettings
{
    /// <summary>
    /// The third and fifth values are passed by the settings controller but read nowhere here, so
    /// they are not kept.
    /// </summary>
    public ScreenshotsSettings(bool enabled, string dir, object unused3, int? keepDays, bool unused5)
    {
        Enabled = enabled;
        Dir = dir;
        KeepDays = keepDays;
    }

    public bool Enabled { get; }

    /// <summary>Null means the default folder.</summary>
    public string Dir { get; }

    /// <summary>Null means screenshots are kept without a limit.</summary>
    public int? KeepDays { get; }
}
