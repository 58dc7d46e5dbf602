// Stand-in for the obfuscator's runtime constant table (outside code, not available here).
// It holds no values: these are licence constants, so no file or setting supplies them and
// asking for one throws. Only a test may set a value.
using System.Collections.Generic;

internal static class ResourceData
{
    private static readonly Dictionary<int, int> Values = new();

    internal static int GetInt(int id) =>
        Values.TryGetValue(id, out var value) ? value : throw new KeyNotFoundException($"Value {id} is not supplied.");

    internal static void SetForTest(int id, int value) => Values[id] = value;
}
