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
            return collection == null || collection.Count == 0;
        }
    }
}
