namespace Oblatix.ManicTime.Shared.Tags;

public static class TagUtil
{
    /// <summary>
    /// Separates the tags of one tag combination.
    /// </summary>
    public const char TagSeparator = ',';

    /// <summary>
    /// The combination's tags, trimmed and without empty ones, joined with ", ".
    /// </summary>
    public static string GetTagCombinationDisplayName(string tagCombination) =>
        string.Join(", ", tagCombination.Split(TagSeparator, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// The list's own colour, else the first colour among its items that are not skipped, else
    /// null.
    /// </summary>
    public static string GetColor<T>(string color, IEnumerable<T> items, Func<T, string> getColor, Func<T, bool> skipColor) =>
        color ?? items.Where(i => !skipColor(i)).Select(getColor).FirstOrDefault(c => c != null);
}
