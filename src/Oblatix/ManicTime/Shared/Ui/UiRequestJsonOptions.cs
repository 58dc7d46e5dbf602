using System.Text.Json;

namespace Oblatix.ManicTime.Shared.Ui;

public static class UiRequestJsonOptions
{
    /// <summary>camelCase, compact: one item per line in NDJSON.</summary>
    public static JsonSerializerOptions DefaultNotIndented { get; } = new(JsonSerializerDefaults.Web) { WriteIndented = false };
}
