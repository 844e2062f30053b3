/*
 * Supplies one sorting extension method that callers can apply to any sequence.
 */
using System;
using System.Collections.Generic;
namespace Garvavel.DwgEngine.ContainerLegacy {
    internal static class LinqLite {
        // Ascending sort by key into a new list.
        public static List<T> OrderBy2<T, K>(this IEnumerable<T> src, Func<T, K> key)
                where K : IComparable<K> {
            var l = new List<T>(src);
            // List.Sort is not stable, so items with equal keys may come back in any order.
            l.Sort((a, b) => key(a).CompareTo(key(b)));
            return l;
        }
    }
}
