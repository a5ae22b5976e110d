using System.Diagnostics;

namespace ScreenTime.Core;

/// <summary>The seam for the monotonic clock only. The wall clock is <see cref="IWallClock"/>.</summary>
public interface ITickSource
{
    /// <summary>Milliseconds since an arbitrary origin that only ever increases.</summary>
    long ElapsedMs { get; }
}

/// <summary>
/// Production tick source: a stopwatch started when the instance is created.
/// </summary>
public sealed class StopwatchTicks : ITickSource
{
    /// <summary>
    /// ElapsedMs counts from when this instance was constructed, so two instances' values are not
    /// comparable.
    /// </summary>
    private readonly Stopwatch _sw = Stopwatch.StartNew();
    public long ElapsedMs => _sw.ElapsedMilliseconds;
}
