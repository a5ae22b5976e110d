using ScreenTime.Core;

namespace ScreenTime.Tests;

/// <summary>Windows as the loop sees it: sessions to report, and a record of what was sent and done.</summary>
sealed class RecordingPlatform : IPlatform
{
    public List<SessionInfo> Sessions { get; } = new();
    public bool IsSuspended { get; set; }
    public List<(int Session, TrayMessage Message)> Sent { get; } = new();
    public List<int> LoggedOff { get; } = new();
    public HashSet<(int, string)> Acks { get; } = new();

    public IReadOnlyList<SessionInfo> GetSessions() => Sessions.ToList();
    public void Logoff(int sessionId) => LoggedOff.Add(sessionId);
    public void EnsureTray(int sessionId) { }
    public void SendToTray(int sessionId, TrayMessage m) => Sent.Add((sessionId, m));
    public bool TrayAcked(int sessionId, string blockId) => Acks.Contains((sessionId, blockId));
    public void ApplyLogonHours(Template t, TimeZoneInfo tz) { }

    public IEnumerable<TrayMessage> To(int session, string type) =>
        Sent.Where(s => s.Session == session && s.Message.Type == type).Select(s => s.Message);
}

/// <summary>A stopwatch and a wall clock that move only when the test says so.</summary>
sealed class ManualClock(DateTimeOffset start) : ITickSource, IWallClock
{
    public long ElapsedMs { get; set; }
    public DateTimeOffset UtcNow { get; set; } = start;

    public void Advance(TimeSpan by)
    {
        ElapsedMs += (long)by.TotalMilliseconds;
        UtcNow += by;
    }
}

/// <summary>Reversible, and refuses what it did not protect, like DPAPI on another machine.</summary>
sealed class XorProtector(byte key = 0x5A) : ISecretProtector
{
    public byte[] Protect(byte[] data) => [key, .. data.Select(b => (byte)(b ^ key))];
    public byte[] Unprotect(byte[] data) => data.Length > 0 && data[0] == key
        ? data.Skip(1).Select(b => (byte)(b ^ key)).ToArray()
        : throw new System.Security.Cryptography.CryptographicException("not ours");
}

sealed class ScriptedSync : ISyncApi
{
    public Queue<SyncOutcome> Outcomes { get; } = new();
    public List<(string Token, SyncRequest Request)> Calls { get; } = new();

    public Task<SyncOutcome> SyncAsync(string token, SyncRequest req, CancellationToken ct)
    {
        Calls.Add((token, req));
        return Task.FromResult(Outcomes.Dequeue());
    }
}

/// <summary>The dashboard's side of SyncClient's HTTP calls: answers in order, and keeps what it was sent.</summary>
sealed class QueuedHandler : HttpMessageHandler
{
    public Queue<HttpResponseMessage> Answers { get; } = new();
    public List<(HttpRequestMessage Request, string Body)> Seen { get; } = new();

    public void Enqueue(System.Net.HttpStatusCode status, object? body = null) =>
        Answers.Enqueue(new HttpResponseMessage(status)
        {
            Content = new StringContent(System.Text.Json.JsonSerializer.Serialize(body, Contract.Json),
                System.Text.Encoding.UTF8, "application/json"),
        });

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Seen.Add((request, request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct)));
        return Answers.Dequeue();
    }
}

/// <summary>An AgentLoop joined as the service joins it, on fakes for Windows, the clock and the network.</summary>
sealed class Rig : IDisposable
{
    public static readonly DateTimeOffset Start = new(2026, 3, 2, 12, 0, 0, TimeSpan.Zero); // a Monday
    public static DateOnly Today => DateOnly.FromDateTime(Start.UtcDateTime);

    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "st-" + Guid.NewGuid().ToString("N"));
    public ManualClock Clock { get; } = new(Start);
    public RecordingPlatform Platform { get; } = new();
    public ScriptedSync Sync { get; } = new();
    public XorProtector Protector { get; } = new();
    public AgentState State { get; }
    public AgentLoop Loop { get; }

    public Rig(AgentState? state = null, ISyncApi? sync = null)
    {
        State = state ?? new AgentState();
        Loop = new AgentLoop(Platform, new TrustedClock(Clock, Clock, State.LastTrusted),
            new StateStore(Dir, Protector), sync ?? Sync, State);
    }

    /// <summary>A synced family in UTC whose every day runs 00:00–24:00 with this allowance.</summary>
    public static AgentState Synced(int allowanceMin = 60, int? budgetSeconds = null) => new()
    {
        TimezoneId = "UTC",
        Template = EveryDay(allowanceMin, "00:00", "24:00"),
        LastBudget = budgetSeconds is int b ? new TodayBudget(Today, b) : null,
    };

    public static Template EveryDay(int allowanceMin, string start, string end) =>
        new(Enumerable.Repeat(new DaySchedule(allowanceMin, Contract.ParseHhmm(start), Contract.ParseHhmm(end)), 7).ToList());

    /// <summary>What the dashboard answers a sync with: every day the same allowance and window.</summary>
    public static SyncResponse Reply(int allowanceMin = 60, string start = "08:00", string end = "21:30",
        int budgetSeconds = 3600, int usedSeconds = 0, IReadOnlyList<BonusEvent>? bonus = null,
        DateTimeOffset? lockedUntil = null, int? bank = null, string? kidLink = null) =>
        new(Start, "UTC",
            Contract.WeekdayKeys.ToDictionary(k => k, _ => new DayTemplateDto(allowanceMin, start, end)),
            new TodayDto(Today, budgetSeconds, usedSeconds, bonus ?? []),
            lockedUntil, bank, kidLink);

    public Rig Kid(int id, bool active = true, bool locked = false)
    {
        Platform.Sessions.Add(new SessionInfo(id, "kid" + id, false, active, locked));
        return this;
    }

    public Rig Admin(int id)
    {
        Platform.Sessions.Add(new SessionInfo(id, "admin" + id, true, true, false));
        return this;
    }

    /// <summary>Ticks now, then n more times a second apart, as the service's timer does.</summary>
    public void Run(int seconds, int stepSeconds = 1)
    {
        Loop.Tick();
        for (int i = 0; i < seconds / stepSeconds; i++)
        {
            Clock.Advance(TimeSpan.FromSeconds(stepSeconds));
            Loop.Tick();
        }
    }

    public void Dispose()
    {
        try { Directory.Delete(Dir, recursive: true); } catch (DirectoryNotFoundException) { }
    }
}
