/*
 * Exercises the agent's sync path with a paired rig whose HTTP client sends through a queued
 * handler, which returns scripted replies and records every request and body. The tests check what
 * gets uploaded, how a reply updates agent state and notifications, how failures delay the next
 * attempt and drop the token on a 401, and how a pairing handoff file is consumed and then synced
 * at once.
 */
using System.Net;
using System.Text.Json;
using ScreenTime.Core;

namespace ScreenTime.Tests;

public class SyncTests
{
    /// <summary>
    /// The token is set before the rig is built so the loop starts out paired. The base URI ends in
    /// a slash, so the relative sync path lands under /family/.
    /// </summary>
    private static (Rig, QueuedHandler) Paired(AgentState state)
    {
        var handler = new QueuedHandler();
        state.DeviceToken = "token-1";
        var client = new SyncClient(new HttpClient(handler), new Uri("https://dashboard.example/family/"));
        return (new Rig(state, client).Kid(1), handler);
    }

    [Fact]
    public async Task A_sync_uploads_the_latest_seven_unsent_days_adopts_the_reply_and_greets_a_new_bonus_once()
    {
        // This builds nine days, from today back to eight days ago, but only the seven from
        // today-6 to today are expected in the upload.
        var days = Enumerable.Range(0, 9).Select(i => new LedgerEntry(Rig.Today.AddDays(-i), 100 + i, true)).ToList();
        var (rig, dashboard) = Paired(new AgentState { Ledger = new LedgerSnapshot(days) });
        using var _ = rig;
        var lockedUntil = Rig.Start.AddHours(3);
        var reply = Rig.Reply(budgetSeconds: 4000, bonus: [new BonusEvent("b1", 15, "dishes", Rig.Start)],
            lockedUntil: lockedUntil, bank: 20, kidLink: "https://kid.example/chores");
        dashboard.Enqueue(HttpStatusCode.OK, reply);
        // The same reply is queued twice, so the second sync sees bonus "b1" again; the bonus must
        // not be announced a second time.
        dashboard.Enqueue(HttpStatusCode.OK, reply);

        await rig.Loop.SyncIfDueAsync(CancellationToken.None);

        var (request, body) = dashboard.Seen.Single();
        Assert.Equal("https://dashboard.example/family/api/agent/sync", request.RequestUri!.ToString());
        Assert.Equal("Bearer token-1", request.Headers.Authorization!.ToString());
        var sent = JsonSerializer.Deserialize<SyncRequest>(body, Contract.Json)!;
        Assert.Equal(Enumerable.Range(0, 7).Select(i => Rig.Today.AddDays(-6 + i)), sent.Usage.Select(u => u.Date));
        Assert.Empty(rig.Loop.Ledger.Unsent());

        Assert.True(rig.State.Template!.ContentEquals(reply.ToTemplate()));
        Assert.Equal("UTC", rig.State.TimezoneId);
        Assert.Equal(new TodayBudget(Rig.Today, 4000), rig.State.LastBudget);
        Assert.Equal(lockedUntil, rig.State.LockedUntil);
        Assert.Equal(20, rig.State.BankMinutes);
        Assert.Equal("https://kid.example/chores", rig.State.KidLinkUrl);
        Assert.Equal("+15 min added — dishes", TrayText.Bonus(Assert.Single(rig.Platform.To(1, "bonus"))));

        rig.Loop.RequestSync();
        await rig.Loop.SyncIfDueAsync(CancellationToken.None);
        Assert.Equal(2, dashboard.Seen.Count);
        Assert.Single(rig.Platform.To(1, "bonus"));
    }

    [Fact]
    public async Task A_failed_sync_backs_off_and_a_401_forgets_the_token()
    {
        var (rig, dashboard) = Paired(new AgentState());
        using var _ = rig;
        dashboard.Enqueue(HttpStatusCode.InternalServerError);
        dashboard.Enqueue(HttpStatusCode.Unauthorized);

        await rig.Loop.SyncIfDueAsync(CancellationToken.None);
        // After the 500, waiting just past SyncInterval is still too early, because the backoff
        // holds the retry.
        rig.Clock.Advance(AgentLoop.SyncInterval + TimeSpan.FromSeconds(1));
        await rig.Loop.SyncIfDueAsync(CancellationToken.None);
        Assert.Single(dashboard.Seen);

        // Total elapsed time becomes Backoff.Next(1) plus one second, which passes the backoff;
        // the queued 401 then clears the token.
        rig.Clock.Advance(Backoff.Next(1) - AgentLoop.SyncInterval);
        await rig.Loop.SyncIfDueAsync(CancellationToken.None);
        Assert.Equal(2, dashboard.Seen.Count);
        Assert.Null(rig.State.DeviceToken);
    }

    [Fact]
    public async Task A_pairing_handed_off_is_adopted_on_a_tick_and_synced_at_once_with_its_token()
    {
        using var rig = new Rig();
        // The sync fails, yet the pairing is still adopted and the call still carries its token.
        rig.Sync.Outcomes.Enqueue(new SyncOutcome.Failed("offline"));
        PairingHandoff.Write(rig.Dir, rig.Protector, "https://dashboard.example/family", "device-1", "token-1");

        Assert.True(rig.Loop.ApplyPairing(s => PairingHandoff.TryConsume(rig.Dir, rig.Protector, s)));
        await rig.Loop.SyncIfDueAsync(CancellationToken.None);

        // The adopted URL gains a trailing slash.
        Assert.Equal("https://dashboard.example/family/", rig.State.ServerUrl);
        Assert.Equal("device-1", rig.State.DeviceId);
        Assert.Equal("token-1", Assert.Single(rig.Sync.Calls).Token);
        Assert.False(File.Exists(Path.Combine(rig.Dir, PairingHandoff.FileName)));
    }
}
