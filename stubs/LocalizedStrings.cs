// Stand-in for the obfuscator's runtime string table (outside code, not available here).
// It holds none of the original strings and decodes nothing: a deployment supplies the ids it
// needs in its own JSON file (id -> text); an id not supplied throws.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

internal static class LocalizedStrings
{
    private static Dictionary<int, string> _strings = new();

    /// <summary>Reads the deployment's file; an absent file supplies no ids.</summary>
    internal static void Load(string jsonFilePath)
    {
        _strings = File.Exists(jsonFilePath)
            ? JsonSerializer.Deserialize<Dictionary<int, string>>(File.ReadAllText(jsonFilePath))
            : new Dictionary<int, string>();
    }

    internal static string GetString(int id) =>
        _strings.TryGetValue(id, out var text) ? text : throw new KeyNotFoundException($"String {id} is not supplied.");

    internal static string ywm(int id) => GetString(id);
}
