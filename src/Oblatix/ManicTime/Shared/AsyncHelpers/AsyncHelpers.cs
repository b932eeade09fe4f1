using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace Oblatix.ManicTime.Shared.AsyncHelpers;

public static class TaskExtensions
{
    public static ConfiguredTaskAwaitable<T> ConfigureAndResultAwait<T>(this Task<T> task) => task.ConfigureAwait(false);

    public static ConfiguredTaskAwaitable ConfigureAndResultAwait(this Task task) => task.ConfigureAwait(false);

    /// <summary>A cancelled task gives the fallback value instead of throwing.</summary>
    public static async Task<T> ConfigureAndResultAwaitIgnoringCancellation<T>(this Task<T> task, T valueIfCancelled)
    {
        try
        {
            return await task.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return valueIfCancelled;
        }
    }
}

/// <summary>Runs the release when disposed, synchronously or asynchronously.</summary>
public sealed class AsyncScope(Action release) : IDisposable, IAsyncDisposable
{
    public void Dispose() => release();

    public ValueTask DisposeAsync()
    {
        release();
        return ValueTask.CompletedTask;
    }
}

/// <summary>
/// A lock per key, and a lock over all keys. With the reader-writer option a key lock first
/// waits while the lock over all keys is held.
/// </summary>
public sealed class AsyncLockWithKey(bool useReaderWriterLock = false)
{
    private readonly SemaphoreSlim _all = new(1, 1);
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _keys = new();

    public async Task<AsyncScope> EnterLockAsync(CancellationToken cancellationToken)
    {
        await _all.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new AsyncScope(() => _all.Release());
    }

    public async Task<AsyncScope> LockAsync(string key, CancellationToken cancellationToken)
    {
        if (useReaderWriterLock)
        {
            await _all.WaitAsync(cancellationToken).ConfigureAwait(false);
            _all.Release();
        }

        var semaphore = _keys.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new AsyncScope(() => semaphore.Release());
    }
}
