using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.Profiling;

public static class Profiler
{
    /// <summary>Logs, at debug level, how long the task took once the returned scope is disposed.</summary>
    public static IDisposable Task(string name, string? details = null)
    {
        var stopwatch = Stopwatch.StartNew();
        return new AsyncScope(() => ApplicationLog.Logger.LogDebug("{name} {details} took {milliseconds} ms", name, details, stopwatch.ElapsedMilliseconds));
    }
}
