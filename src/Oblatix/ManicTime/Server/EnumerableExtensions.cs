/*
 * Adds a null-or-empty check for lists; NotNullWhen(false) tells the compiler the list is non-null
 * when the result is false.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Oblatix.ManicTime.Server
{
    public static class EnumerableExtensions
    {
        public static bool IsNullOrEmpty<T>([NotNullWhen(false)] this IList<T> collection)
        {
            return collection == null || collection.Count == 0;
        }
    }
}
