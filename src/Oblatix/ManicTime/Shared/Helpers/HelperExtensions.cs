/*
 * Two extension helpers: an ordinal, case-insensitive string comparison and removal of several
 * items from a list.
 */
using System;
using System.Collections.Generic;

namespace Oblatix.ManicTime.Shared.Helpers;

public static class HelperExtensions
{
    public static bool EqualsIgnoringCase(this string value, string other) =>
        string.Equals(value, other, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Removes one occurrence per item given, so an item listed twice removes two copies; items not
    /// in the list are skipped.
    /// </summary>
    public static void RemoveRange<T>(this List<T> list, IEnumerable<T> items)
    {
        foreach (var item in items)
            list.Remove(item);
    }
}
