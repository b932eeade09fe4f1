namespace Oblatix.ManicTime.Shared.Extensions;

public static class EnumerableExtensions
{
    /// <summary>Every item whose key another item shares.</summary>
    public static IEnumerable<T> DuplicatesBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector) =>
        source.GroupBy(keySelector).Where(group => group.Count() > 1).SelectMany(group => group);

    public static Task<TResult[]> SelectConcurrentlyAsyncEx<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, Task<TResult>> selector) =>
        Task.WhenAll(source.Select(selector));
}
