/*
 * Choose maps each item and drops null results. ChooseSucceeded maps each item lazily and drops
 * any item whose selector throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VeldeDor.Diskache {
    public static class EnumerableExtensions {
        public static IEnumerable<T> Choose<TSource, T>(this IEnumerable<TSource> source, Func<TSource, T> selector) where T : class {
            return source.Select(selector).Where(t => t != null);
        }
        /// <summary>
        /// Exceptions arise only while the result is enumerated, and each is discarded, so a
        /// failing item simply goes missing.
        /// </summary>
        public static IEnumerable<T> ChooseSucceeded<TSource, T>(this IEnumerable<TSource> source, Func<TSource, T> selector) {
            foreach (var item in source) {
                T resultItem;
                bool success = true;
                try {
                    resultItem = selector(item);
                } catch (Exception) {
                    success = false;
                    resultItem = default(T);
                }
                if (success)
                    yield return resultItem;
            }
        }
    }
}
