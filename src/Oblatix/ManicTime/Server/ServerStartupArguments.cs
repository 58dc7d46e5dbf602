/*
 * Reads the settings file path and the JSON console flag from the command-line arguments.
 */
namespace Oblatix.ManicTime.Server;

/// <summary>
/// "--settings &lt;file&gt;" (default ServerSettings.json beside the program) and "--json" for JSON
/// console output.
/// </summary>
public class ServerStartupArguments
{
    public string SettingsFilePath { get; init; } = Path.Combine(AppContext.BaseDirectory, "ServerSettings.json");

    public bool JsonConsoleOutput { get; init; }

    public static ServerStartupArguments Parse(string[] args)
    {
        // Only the first "--settings" counts. If it is the last argument, the default path stays.
        // For example, ["--settings", "a.json"] gives a.json's full path, resolved against the
        // current directory.
        var settingsIndex = Array.IndexOf(args, "--settings");
        return new ServerStartupArguments
        {
            SettingsFilePath = settingsIndex >= 0 && settingsIndex + 1 < args.Length
                ? Path.GetFullPath(args[settingsIndex + 1])
                : new ServerStartupArguments().SettingsFilePath,
            JsonConsoleOutput = args.Contains("--json")
        };
    }
}
