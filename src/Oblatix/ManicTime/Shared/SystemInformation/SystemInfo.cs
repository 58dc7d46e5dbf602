/*
 * Exposes the main assembly's version as text through one shared instance.
 */
using Oblatix.ManicTime.Os;

namespace Oblatix.ManicTime.Shared.SystemInformation;

public class SystemInfo
{
    public static SystemInfo Current { get; } = new();

    /// <summary>
    /// This is null when the assembly carries no version.
    /// </summary>
    public string ApplicationVersionString { get; } = MainAssembly.Current.GetName().Version?.ToString();
}
