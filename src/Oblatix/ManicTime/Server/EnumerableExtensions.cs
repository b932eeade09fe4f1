using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Oblatix.ManicTime.Server
{
    /// <summary>
    /// Provides extension methods for the <see cref="IEnumerable{T}"/> interface.
    /// </summary>
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Returns true if the collection is null or empty.
        /// </summary>
        /// <typeparam name="T">The element type of the collection.</typeparam>
        /// <param name="collection">The collection.</param>
        /// <returns>Returns true if the collection is null or empty.</returns>
        public static bool IsNullOrEmpty<T>([NotNullWhen(false)] this IList<T> collection)
        {
            // The null test must come first so Count is never read on a null list;
            // NotNullWhen(false) tells the compiler the list is non-null when this returns false.
            return collection == null || collection.Count == 0;
        }

        /// <summary>
        /// Returns every item whose key another item shares.
        /// </summary>
        public static IEnumerable<T> DuplicatesBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector) =>
            source.GroupBy(keySelector).Where(group => group.Count() > 1).SelectMany(group => group);

        /// <summary>
        /// Starts the selector for every item at once and returns all results in the source's order.
        /// </summary>
        public static Task<TResult[]> SelectConcurrentlyAsyncEx<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, Task<TResult>> selector) =>
            Task.WhenAll(source.Select(selector));
    }
}
