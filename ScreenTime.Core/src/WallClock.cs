namespace ScreenTime.Core;

/// <summary>
/// The seam for the WALL clock.
/// </summary>
public interface IWallClock
{
    DateTimeOffset UtcNow { get; }
}

/// <summary>
/// The system wall clock: whatever the OS says right now, which is exactly the untrusted value
/// <see cref="TrustedClock"/> exists to distrust.
/// </summary>
public sealed class SystemWallClock : IWallClock
{
    /// <summary>
    /// This value can jump backwards or forwards whenever the OS clock is changed.
    /// </summary>
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}

/// <summary>
/// Monotonic time with a trustworthy wall clock overlaid on it.
///
/// Dependencies are injected, so the EXACT stopwatch that ships is what the tests drive, rather than a
/// parallel fake with the same shape.
/// </summary>
public sealed class TrustedClock
{
    // Guarded by _lock: the anchor must never be read or written apart from its tick base.
    private readonly ITickSource   _ticks;
    private readonly IWallClock    _wall;
    private readonly object _lock = new();
    /// <summary>
    /// Null until the first server time arrives; until then Now falls back to the wall clock.
    /// </summary>
    private DateTimeOffset? _serverAnchor;            // the only wall-clock datum we trust
    private long            _ticksAtAnchor;

    /// <summary>
    /// The latest time <see cref="Now"/> has handed out; <see cref="Now"/> never goes back past it.
    /// </summary>
    public DateTimeOffset LastTrusted { get; private set; }

    /// <summary>
    /// <paramref name="lastTrusted"/> is the persisted LastTrusted, so time never runs back across
    /// a restart.
    /// </summary>
    public TrustedClock(ITickSource ticks, IWallClock wall, DateTimeOffset? lastTrusted = null)
    {
        _ticks = ticks;
        _wall = wall;
        LastTrusted = lastTrusted ?? DateTimeOffset.MinValue;
    }

    /// <summary>The latest time the agent acted on; LastTrusted never goes back past it.</summary>
    public void Observe(DateTimeOffset now)
    {
        lock (_lock) { if (now > LastTrusted) LastTrusted = now; }
    }

    /// <summary>
    /// Each call re-anchors to the new server time, discarding the previous anchor and any drift
    /// since it.
    /// </summary>
    public void OnServerTime(DateTimeOffset serverUtc)
    {
        lock (_lock)
        {
            _serverAnchor = serverUtc;
            // Anchor and tick base are taken together under the lock so Now never pairs one with
            // the other's predecessor.
            _ticksAtAnchor = _ticks.ElapsedMs;
        }
    }

    public DateTimeOffset Now()
    {
        lock (_lock)
        {
            // Server anchor plus monotonic elapsed ms: anchor 10:00:00 with 90000 ms elapsed since
            // gives 10:01:30, whatever the OS clock says.
            var candidate = _serverAnchor?.AddMilliseconds(_ticks.ElapsedMs - _ticksAtAnchor)
                            ?? _wall.UtcNow;
            // A server anchor earlier than previous readings, or a wall clock set back, is held at
            // LastTrusted so time never runs backwards.
            if (candidate < LastTrusted) candidate = LastTrusted;
            LastTrusted = candidate;
            return candidate;
        }
    }
}
