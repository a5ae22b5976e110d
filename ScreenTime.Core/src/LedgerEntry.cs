/*
 * Keeps per-day totals of used seconds with an unsent flag, all guarded by one lock. Add raises a
 * day's total and marks it unsent; Unsent lists those days, and MarkSent clears the flag only
 * where the total still matches. MergeServer can only raise a total. Prune keeps the last seven
 * days, and snapshots copy entries out and back in.
 */
namespace ScreenTime.Core;

public sealed record LedgerEntry(DateOnly Date, int UsedSeconds, bool Unsent);

public sealed record LedgerSnapshot(IReadOnlyList<LedgerEntry> Entries);

public sealed class UsageLedger
{
    private readonly object _lock = new();
    private readonly SortedDictionary<DateOnly, (int used, bool unsent)> _days = new();
    public const int KeepDays = 7;

    public int UsedSeconds(DateOnly d)
    { lock (_lock) return _days.TryGetValue(d, out var v) ? v.used : 0; }

    public void Add(DateOnly d, int seconds)
    {
        // Zero or negative durations return early, so they never flag a day unsent.
        if (seconds <= 0) return;
        lock (_lock)
        {
            _days.TryGetValue(d, out var v);
            _days[d] = (v.used + seconds, true);    // local session time → unsent
        }
    }

    public void MergeServer(DateOnly d, int serverSeconds)
    {
        lock (_lock)
        {
            _days.TryGetValue(d, out var v);
            // A lower server figure is ignored, so local seconds are never lost; local 300 and
            // server 200 keeps 300.
            if (serverSeconds > v.used) _days[d] = (serverSeconds, v.unsent);   // unsent unchanged
        }
    }

    public IReadOnlyList<(DateOnly, int)> Unsent()
    {
        lock (_lock)
            return _days.Where(kv => kv.Value.unsent)
                        .Select(kv => (kv.Key, kv.Value.used)).ToList();
    }

    public void MarkSent(IEnumerable<(DateOnly, int)> sent)
    {
        lock (_lock)
            foreach (var (d, v) in sent)
                if (_days.TryGetValue(d, out var cur) && cur.used == v)   // no ABA
                    _days[d] = (cur.used, false);
    }

    public void Prune(DateOnly today)
    {
        lock (_lock)
        {
            // With today the 10th, oldest is the 4th, so the 4th through the 10th survive.
            var oldest = today.AddDays(-(KeepDays - 1));                 // 7 days inclusive
            foreach (var d in _days.Keys.Where(d => d < oldest).ToList()) _days.Remove(d);
        }
    }

    public LedgerSnapshot ToSnapshot()
    { lock (_lock) return new LedgerSnapshot(_days.Select(kv => new LedgerEntry(kv.Key, kv.Value.used, kv.Value.unsent)).ToList()); }

    public static UsageLedger FromSnapshot(LedgerSnapshot? s)
    {
        var l = new UsageLedger();
        // Negative stored totals are clamped to zero, and a repeated date keeps its last entry.
        if (s is not null) foreach (var e in s.Entries) l._days[e.Date] = (Math.Max(0, e.UsedSeconds), e.Unsent);
        return l;
    }
}
