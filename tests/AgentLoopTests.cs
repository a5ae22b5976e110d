/*
 * Tests the agent loop through Rig, whose clock moves only when a test advances it, and judges the
 * loop by what the fake platform recorded. Rig.Run ticks once at the current time and then once
 * per simulated second, so Run(3) spans three seconds over four ticks.
 */
using ScreenTime.Core;

namespace ScreenTime.Tests;

public class AgentLoopTests
{
    [Fact]
    public void Metering_bills_the_active_kid_on_the_family_date_but_not_a_sleep_or_an_admin()
    {
        using var rig = new Rig(Rig.Synced()).Kid(1).Admin(2);

        rig.Run(3);
        Assert.Equal(3, rig.Loop.Ledger.UsedSeconds(Rig.Today));

        // The clock jumps with no tick in between, and only the one second of the next run is
        // billed: 3 + 1 = 4.
        rig.Clock.Advance(TimeSpan.FromSeconds(6)); // a suspend, not usage
        rig.Run(1);
        Assert.Equal(4, rig.Loop.Ledger.UsedSeconds(Rig.Today));

        // Only the admin session is left, so five more seconds add nothing.
        rig.Platform.Sessions.RemoveAll(s => !s.IsAdmin);
        rig.Run(5);
        Assert.Equal(4, rig.Loop.Ledger.UsedSeconds(Rig.Today));
    }

    [Fact]
    public void Out_of_time_notifies_every_kid_then_signs_out_at_10s_after_an_ack_or_15s_without()
    {
        using var rig = new Rig(Rig.Synced(budgetSeconds: 0)).Kid(1).Kid(3, active: false);

        rig.Run(0);
        var notice = Assert.Single(rig.Platform.To(1, "blocked"));
        Assert.Equal(TrayMessage.NoTimeLeft, notice.Message);
        Assert.Single(rig.Platform.To(3, "blocked"));

        // Kid 3 never acks, yet both sessions are expected to be signed out at the 10-second mark.
        rig.Platform.Acks.Add((1, notice.BlockId!));
        rig.Run(9);
        Assert.Empty(rig.Platform.LoggedOff);
        rig.Run(1);
        Assert.Equal([1, 3], rig.Platform.LoggedOff);

        // The fake's Logoff only records, so both sessions are still listed, and a second sign-out
        // is expected 15 seconds on.
        rig.Platform.LoggedOff.Clear();
        rig.Run(14);
        Assert.Empty(rig.Platform.LoggedOff);
        rig.Run(1);
        Assert.Equal([1, 3], rig.Platform.LoggedOff);
    }

    [Fact]
    public void Counting_down_warns_once_at_10_5_and_1_minutes_left()
    {
        using var rig = new Rig(Rig.Synced(budgetSeconds: 11 * 60)).Kid(1);

        // 660 − 659 leaves one second, so all three thresholds are crossed without reaching zero.
        rig.Run(11 * 60 - 1);

        Assert.Equal([10, 5, 1], rig.Platform.To(1, "warning").Select(w => w.Minutes));
    }

    [Fact]
    public void The_trusted_clock_never_goes_back_on_a_wall_clock_step_or_across_a_restart()
    {
        var wall = new ManualClock(Rig.Start);
        var clock = new TrustedClock(wall, wall);
        wall.Advance(TimeSpan.FromMinutes(5));
        var seen = clock.Now();

        wall.UtcNow -= TimeSpan.FromHours(1);
        Assert.Equal(seen, clock.Now());

        // A fresh tick source at zero, the stepped-back wall clock and the saved LastTrusted
        // together act as a restart.
        var restarted = new TrustedClock(new ManualClock(Rig.Start), wall, clock.LastTrusted);
        Assert.Equal(seen, restarted.Now());
    }
}

public class TrayStatusTests
{
    [Fact]
    public async Task After_a_sync_every_tick_tells_the_kid_time_left_cutoff_bank_and_link_and_a_block_with_its_reason()
    {
        using var rig = new Rig(new AgentState { DeviceToken = "t" }).Kid(1);
        rig.Sync.Outcomes.Enqueue(new SyncOutcome.Ok(Rig.Reply(bank: 20, kidLink: "https://kid.example/chores")));
        await rig.Loop.SyncIfDueAsync(CancellationToken.None);

        rig.Run(0);
        var state = rig.Platform.To(1, "state").Last();
        Assert.Equal("https://kid.example/chores", state.KidLinkUrl);
        Assert.Equal("1h 00m left today · PC off at 9:30pm · Bank 20 min", TrayText.Status(state));

        // Rig hands this same State object to the loop, so setting LockedUntil here is seen on the
        // next tick.
        rig.State.LockedUntil = Rig.Start.AddHours(1);
        rig.Run(0);
        state = rig.Platform.To(1, "state").Last();
        Assert.True(state.Blocked);
        Assert.Equal(nameof(BlockReason.Locked), state.Reason);
        Assert.Equal("Locked by a parent", TrayText.Status(state));
    }
}
