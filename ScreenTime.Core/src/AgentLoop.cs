using System.Text.Json;

namespace ScreenTime.Core;

/// <summary>
/// The whole agent brain: integrates usage, enforces blocks and syncs with the server.
/// </summary>
public sealed class AgentLoop
{
    public static readonly TimeSpan SyncInterval = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan BlockGrace = TimeSpan.FromSeconds(10); // give-up after an acked notice
    public static readonly TimeSpan BlockForce = TimeSpan.FromSeconds(15); // logoff even without an ack

    /// <summary>
    /// A wall-clock gap larger than this is a sleep/hibernate/suspend, not usage. Without the
    /// cap a sleep would bill the whole gap.
    /// </summary>
    private const int MaxCountedGapMs = 5000;

    /// <summary>Save every N ticks (at ~1 Hz, every 30 s) plus on sync, block end, shutdown.</summary>
    private const int SaveEveryTicks = 30;

    /// <summary>Re-ensure every kid session's tray every N ticks.</summary>
    private const int EnsureTrayEveryTicks = 5;

    private readonly IPlatform _platform;
    private readonly TrustedClock _clock;
    private readonly StateStore _store;
    private readonly ISyncApi _sync;
    private readonly object _gate = new();

    public AgentState State { get; }
    public UsageLedger Ledger { get; }
    private readonly WarningTracker _warnings = new();

    private DateTimeOffset? _lastTick;
    private long _carryMs;              // sub-second carry for per-session counters
    private long _tickCount;
    private DateOnly? _logonHoursDate;
    private (string Id, DateTimeOffset At, string Message)? _pendingBlock;
    private int _failures;
    private bool _syncRequested;
    private DateTimeOffset _nextSync = DateTimeOffset.MinValue;
    private bool _lastActiveKid;
    private bool _lastBlocked;
    public AgentLoop(IPlatform platform, TrustedClock clock, StateStore store, ISyncApi sync, AgentState state)
    {
        _platform = platform;
        _clock = clock;
        _store = store;
        _sync = sync;
        State = state;
        Ledger = UsageLedger.FromSnapshot(state.Ledger);
    }

    /// <summary>
    /// The family's timezone as a BCL object, resolved from the id the server sent.
    /// Null until the first sync puts one down. Callers treat null as "not
    /// configured yet".
    ///
    /// A corrupt or removed zone ID is treated the same as no zone at all rather than
    /// crashing the tick loop: better to fall through to Unavailable and retry on the
    /// next sync than to wedge the whole agent on one bad byte.
    /// </summary>
    private TimeZoneInfo? FamilyTz()
    {
        if (State.TimezoneId == null) return null;
        try { return TimeZoneInfo.FindSystemTimeZoneById(State.TimezoneId); }
        catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException)
        { return null; }
    }

    /// <summary>
    /// Adopt a successful pairing. The consume callback mutates state (token, kidId, the
    /// template put down by the first sync so enforcement is instant) and returns false if a
    /// concurrent sync already claimed the code; the state save then never happens and the
    /// caller is told to give up.
    /// </summary>
    public bool ApplyPairing(Func<AgentState, bool> consume)
    {
        lock (_gate)
        {
            if (!consume(State)) return false;
            _syncRequested = true;
            _failures = 0;
            SaveLocked();
            return true;
        }
    }
    /// <summary>
    /// Ask the next sync pass to run right away. Safe to call from a pipe thread. The
    /// sync loop wakes on its own clock, so waiting a full SyncInterval for a local event (a
    /// Lock Now, a login) is pure lag.
    /// </summary>
    public void RequestSync()
    {
        lock (_gate) _syncRequested = true;
    }

    /// <summary>Ticks at the trusted clock's time.</summary>
    public void Tick() => Tick(_clock.Now());

    public void Tick(DateTimeOffset now)
    {
        lock (_gate)
        {
            _clock.Observe(now);
            State.LastTick = now;

            var tz = FamilyTz();
            var sessions = _platform.GetSessions();
            var suspended = _platform.IsSuspended;
            var decision = SessionLogic.Decide(sessions, suspended);

            // --- Integrate usage since last tick -------------------------------------
            if (_lastTick is { } last)
            {
                // Measured on the wall clock, so the difference can be negative if the clock steps
                // back; a negative gap passes the cap and lowers the carry rather than adding
                // usage.
                var rawMs = (long)(now - last).TotalMilliseconds;
                // A gap over MaxCountedGapMs is a sleep/hibernate/suspend, not usage: bill
                // nothing for it.
                var gapMs = rawMs > MaxCountedGapMs ? 0L : rawMs;
                // Keeps the remainder below one second between ticks. For example, ticks 1400 ms
                // apart bill 1 s and carry 400 ms; the next 1400 ms gap makes 1800 ms, bills 1 s
                // and carries 800 ms.
                _carryMs += gapMs;
                var curTotal = _carryMs / 1000;
                _carryMs %= 1000;

                if (curTotal > 0)
                {
                    // Attribute the currently-active session.
                    if (tz != null && decision.CountTime)
                    {
                        // Usage is booked against the family's calendar day, not the machine's, so
                        // a day boundary follows the family timezone.
                        Ledger.Add(Evaluator.FamilyDate(now, tz), (int)curTotal);
                    }
                    else if (decision.CountTime
                             && State.LastBudget is { } b && State.CurrentTotalSecs + curTotal <= b.BudgetSeconds)
                    {
                        // No family timezone yet (no sync): still show budget remaining this session.
                        State.CurrentTotalSecs += curTotal;
                    }
                }
            }
            _lastTick = now;

            // FamilyTz is resolved again here, not reused from the start of the tick; without a
            // zone the evaluation is Unavailable.
            var e = FamilyTz() is { } tzNow && State.Template is { } template
                ? Evaluator.Evaluate(now, tzNow, template, State.LastBudget,
                    Ledger.UsedSeconds(Evaluator.FamilyDate(now, tzNow)), State.LockedUntil)
                : Evaluator.Unavailable;

            // --- Warnings ------------------------------------------------------------
            if (!suspended && decision.CountTime && decision.ActiveKidSessionId is int warn
                && !e.Blocked && e != Evaluator.Unavailable
                && _warnings.Check(e.TimeLeftSeconds, now.AddSeconds(e.TimeLeftSeconds)) is int minutes)
            {
                // The cutoff is the moment time runs out, so each threshold fires once until a
                // later cutoff re-arms the tracker.
                _platform.SendToTray(warn, TrayMessage.Warning(minutes));
            }

            // --- Status for every kid's tray -------------------------------------------
            // Sent on every tick, so a lost message costs at most one refresh. Before any
            // evaluation the budget less what the no-zone branch counted stands in for it.
            var status = e != Evaluator.Unavailable
                ? TrayMessage.State(e.TimeLeftSeconds,
                    e.WindowEnd is { } cutoff && tz != null ? TrayMessage.FormatClock(cutoff, tz) : null,
                    e.Blocked, e.Reason, State.BankMinutes, State.KidLinkUrl)
                : State.LastBudget is { } known
                    ? TrayMessage.State((int)Math.Max(0, known.BudgetSeconds - State.CurrentTotalSecs), null,
                        false, BlockReason.None, State.BankMinutes, State.KidLinkUrl)
                    : null;
            if (status != null)
                foreach (var sid in decision.KidSessionIds) _platform.SendToTray(sid, status);

            // --- Remember transitions for the state report ---------------------------
            if (e.Blocked != _lastBlocked || (decision.ActiveKidSessionId is int) != _lastActiveKid)
            {
                // Only the latest values are kept; the sync report sends these flags as they stand
                // at capture time.
                _lastBlocked = e.Blocked;
                _lastActiveKid = decision.ActiveKidSessionId != null;
            }

            // --- Enforcement ----------------------------------------------------------
            Enforce(e, decision, now, tz);

            // --- Periodic persistence & housekeeping ---------------------------------
            _tickCount++;
            if (_tickCount % SaveEveryTicks == 0) SaveLocked();
            if (_tickCount % EnsureTrayEveryTicks == 0)
            {
                foreach (var sid in decision.KidSessionIds) _platform.EnsureTray(sid);
            }
        }
    }

    private void Enforce(Evaluation e, SessionDecision decision, DateTimeOffset now, TimeZoneInfo? tz)
    {
        if (e.Blocked && decision.KidSessionIds.Count > 0)
        {
            // One pending block keeps a single id and start time across ticks, so the grace and
            // force timers run from the first blocked tick, not from each new one.
            if (_pendingBlock is not { } pb)
            {
                var msg = e.Reason switch
                {
                    BlockReason.OutsideHours when e.NextAllowedStart is { } n =>
                        $"PC is off until {TrayMessage.FormatClock(n, tz)}",
                    BlockReason.Locked when e.NextAllowedStart is { } u =>
                        $"Your PC was locked by a parent until {TrayMessage.FormatClock(u, tz)}.",
                    BlockReason.Locked => "Your PC was locked by a parent until they unlock it.",
                    _ => TrayMessage.NoTimeLeft,
                };
                _pendingBlock = (Guid.NewGuid().ToString("N"), now, msg);
            }
            var (bid, bat, bmsg) = _pendingBlock.Value;
            var elapsed = now - bat;

            // An ack counts only from the active kid session and only for this block's id.
            var acked = decision.ActiveKidSessionId is int ak && _platform.TrayAcked(ak, bid);
            // The notice is resent on every tick until acked, so a tray that starts late still
            // receives it.
            if (!acked)
            {
                foreach (var sid in decision.KidSessionIds)
                {
                    _platform.SendToTray(sid, TrayMessage.BlockedNotice(bid, bmsg));
                }
            }

            // After an ack the session ends at 10 s; without one, every kid session is logged off
            // at 15 s regardless.
            if ((elapsed >= BlockGrace && acked) || elapsed >= BlockForce)
            {
                foreach (var sid in decision.KidSessionIds)
                {
                    _platform.Logoff(sid);
                }
                // Cleared after logoff so a block that continues later starts a fresh notice with
                // a new id and timer.
                _pendingBlock = null;
            }
        }
        else
        {
            // Any unblocked tick or tick with no kid sessions drops the pending notice, restarting
            // both timers if a block returns.
            _pendingBlock = null;
        }
    }

    /// <summary>Runs on its own thread; blocks on the network outside the lock.</summary>
    public async Task SyncIfDueAsync(CancellationToken ct)
    {
        SyncRequest? request = null;
        string? token = null;
        IReadOnlyList<(DateOnly Date, int Secs)>? sent = null;
        lock (_gate)
        {
            if (State.DeviceToken == null) return; // not enrolled: nothing to do
            var now = _clock.Now();
            if (!_syncRequested && now < _nextSync) return;
            // Cleared before the network call, so a request made during the POST sets it again and
            // triggers another pass.
            _syncRequested = false;
            token = State.DeviceToken;

            // Capture the upload, then let go of the lock so the network call
            // does not hold up ticks.
            if (FamilyTz() is { } tzCapture)
            {
                // Prune old days before capturing the upload.
                Ledger.Prune(Evaluator.FamilyDate(now, tzCapture));
            }
            // At most the seven latest unsent days go up per sync; older unsent days wait for
            // later passes.
            sent = Ledger.Unsent().TakeLast(7).ToList();
            request = new SyncRequest(
                AgentVersion(),
                sent.Select(u => new UsageItem(u.Date, u.Secs)).ToList(),
                new AgentStateReport(_lastActiveKid, _lastBlocked));
        }

        // Runs without _gate held; state may change meanwhile, which is why the 401 branch
        // compares tokens.
        var outcome = await _sync.SyncAsync(token!, request!, ct);

        lock (_gate)
        {
            switch (outcome)
            {
                case SyncOutcome.Ok ok:
                    // Only the days captured in this request are marked sent, so days added during
                    // the POST stay unsent.
                    Apply(ok.Response, sent!);
                    _failures = 0;
                    _nextSync = _clock.Now() + SyncInterval;
                    break;
                case SyncOutcome.Unauthorized:
                    // A pair we adopted *during* this POST owns the token now. The POST that came
                    // back 401 was signed with the token we were holding, which has since been
                    // replaced; forgetting the device here would delete the pair we just made and
                    // unpair the family again. Only clear when the token in hand is still current.
                    if (State.DeviceToken == token) State.DeviceToken = null;
                    // A 401 neither counts as a failure nor moves _nextSync.
                    break;
                default:
                    _failures++;
                    // Each consecutive failure feeds Backoff.Next; a success resets the count to
                    // zero.
                    _nextSync = _clock.Now() + Backoff.Next(_failures);
                    break;
            }
            SaveLocked();
        }
    }

    private void Apply(SyncResponse r, IReadOnlyList<(DateOnly, int)> sent)
    {
        _clock.OnServerTime(r.ServerTime);
        Template t;
        // A template that fails to parse rejects the entire response: time, timezone, budget and
        // usage stay as they were, but the server clock has already been observed.
        try { t = r.ToTemplate(); }
        catch (FormatException) { return; }

        // Re-apply logon hours only when the template or the timezone changed.
        var logonHoursChanged = !t.ContentEquals(State.Template) || State.TimezoneId != r.Timezone;

        State.Template = t;
        State.TimezoneId = r.Timezone;
        State.LastBudget = new TodayBudget(r.Today.Date, r.Today.BudgetSeconds);
        State.LockedUntil = r.LockedUntil;
        if (r.BankMinutes is int b) State.BankMinutes = b;
        // Only assigned when present: an explicit null must not wipe a link already put down.
        if (r.KidLinkUrl is { } link) State.KidLinkUrl = link;

        // Marking sent before merging lets the server's used-seconds figure combine with a ledger
        // that already knows what was uploaded.
        Ledger.MarkSent(sent);
        Ledger.MergeServer(r.Today.Date, r.Today.UsedSeconds);
        Ledger.Prune(r.Today.Date);

        if (logonHoursChanged && FamilyTz() is { } tz2)
        {
            _platform.ApplyLogonHours(t, tz2);
            _logonHoursDate = Evaluator.FamilyDate(_clock.Now(), tz2);
        }

        var sessions = _platform.GetSessions();
        var suspended = _platform.IsSuspended;
        var decision = SessionLogic.Decide(sessions, suspended);
        foreach (var ev in r.Today.BonusEvents)
        {
            // SeenBonusIds keeps a bonus from being greeted twice across syncs; an id is recorded
            // even when no kid is active, so that bonus is never greeted later.
            if (!State.SeenBonusIds.Contains(ev.Id))
            {
                State.SeenBonusIds.Add(ev.Id);
                // Greet only when a kid session is active.
                if (decision.ActiveKidSessionId is int k)
                    _platform.SendToTray(k, TrayMessage.Bonus(ev.Minutes, ev.Note));
            }
        }
    }

    public void Save()
    {
        lock (_gate) SaveLocked();
    }

    private void SaveLocked()
    {
        State.Ledger = Ledger.ToSnapshot();
        State.LastTrusted = _clock.LastTrusted;
        // Any other exception from the store propagates to the caller of the tick or sync.
        try { _store.Save(State); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { /* best effort; the next save retries */ }
    }

    private static string AgentVersion() =>
        typeof(AgentLoop).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
