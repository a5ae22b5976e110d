/*
 * Checks the rule pieces the agent loop relies on, with each class calling its code directly. Rig
 * is used only for its fixed Monday and its template builders, and the sync tests swap
 * HttpClient's handler, so no network is touched.
 */
using System.Net;
using ScreenTime.Core;

namespace ScreenTime.Tests;

public class EvaluatorRules
{
    private static readonly TimeZoneInfo Utc = TimeZoneInfo.Utc;
    private static readonly Template Days = Rig.EveryDay(60, "08:00", "21:30");
    /// <summary>
    /// Builds a UTC time at the given hour on Rig.Start's Monday, so Monday(22) is 22:00 that day.
    /// </summary>
    private static DateTimeOffset Monday(int hour) => new(Rig.Start.Date.AddHours(hour), TimeSpan.Zero);

    [Fact]
    public void A_budget_issued_for_another_day_falls_back_to_the_template_allowance()
    {
        // Yesterday's 10-second budget is ignored, so the 60-minute template allowance gives 60 ×
        // 60 = 3600, with nothing used.
        var e = Evaluator.Evaluate(Monday(12), Utc, Days, new TodayBudget(Rig.Today.AddDays(-1), 10), 0);
        Assert.Equal(3600, e.RemainingSeconds);
    }

    [Fact]
    public void Outside_the_window_blocks_until_the_next_start_later_today_or_on_the_next_day_with_an_allowance()
    {
        // 06:00 is before the 08:00 start, so the block lifts at 08:00 the same day.
        var early = Evaluator.Evaluate(Monday(6), Utc, Days, null, 0);
        Assert.Equal((true, BlockReason.OutsideHours, Monday(8)), (early.Blocked, early.Reason, early.NextAllowedStart));

        // Index 1 is Tuesday, since ContractRules maps "tue" to For(1), and a zero allowance makes
        // it a day off.
        var tuesdayOff = new Template(Days.Days.Select((d, i) => i == 1 ? d with { AllowanceMin = 0 } : d).ToList());
        // At 22:00, past the 21:30 end, the next start skips Tuesday and lands on Wednesday at
        // 08:00, two days on.
        var late = Evaluator.Evaluate(Monday(22), Utc, tuesdayOff, null, 0);
        Assert.Equal((BlockReason.OutsideHours, Monday(8).AddDays(2)), (late.Reason, late.NextAllowedStart));
    }

    [Fact]
    public void Out_of_time_outranks_the_window()
    {
        // 22:00 is outside the window and 3600 used equals the allowance; the test expects
        // OutOfTime as the reason.
        Assert.Equal(BlockReason.OutOfTime, Evaluator.Evaluate(Monday(22), Utc, Days, null, 3600).Reason);
    }

    [Fact]
    public void A_parent_lock_blocks_until_its_end_or_with_no_end_when_indefinite()
    {
        var until = Monday(13);
        // An hour-long lock reports no time left and names its end as the next allowed start.
        var locked = Evaluator.Evaluate(Monday(12), Utc, Days, null, 0, until);
        Assert.Equal((true, BlockReason.Locked, 0, until), (locked.Blocked, locked.Reason, locked.TimeLeftSeconds, locked.NextAllowedStart));

        // A lock ending on the last day of year 9999 is expected to count as indefinite, with no
        // next start.
        var forever = Evaluator.Evaluate(Monday(12), Utc, Days, null, 0, new DateTimeOffset(9999, 12, 31, 0, 0, 0, TimeSpan.Zero));
        Assert.Equal((BlockReason.Locked, (DateTimeOffset?)null), (forever.Reason, forever.NextAllowedStart));
    }

    [Fact]
    public void A_window_start_in_a_spring_forward_gap_moves_to_the_first_valid_local_time()
    {
        var london = TimeZoneInfo.FindSystemTimeZoneById("Europe/London");
        // 01:30 on 29 March 2026 doesn't exist in London; 02:00 BST is 01:00 UTC.
        Assert.Equal(new DateTimeOffset(2026, 3, 29, 1, 0, 0, TimeSpan.Zero),
            Evaluator.LocalToUtc(new DateOnly(2026, 3, 29), 90, london));
    }
}

public class ContractRules
{
    [Fact]
    public void ParseHhmm_takes_24_00_as_the_end_of_the_day_and_refuses_past_it_or_one_digit_hours()
    {
        // 24:00 parses to 24 × 60 = 1440 minutes, so a window can run to the end of the day; 24:01
        // is refused, and so is an hour without two digits.
        Assert.Equal(1440, Contract.ParseHhmm("24:00"));
        Assert.Throws<FormatException>(() => Contract.ParseHhmm("24:01"));
        Assert.Throws<FormatException>(() => Contract.ParseHhmm("7:30"));
    }

    [Fact]
    public void ToTemplate_takes_empty_times_as_a_day_off_and_refuses_a_missing_weekday_or_a_start_not_before_the_end()
    {
        // Reply builds a new template dictionary on each call, so editing it touches only this
        // response. Empty times then turn Tuesday into a day off despite its allowance of 60.
        var tuesdayOff = Rig.Reply();
        tuesdayOff.Template["tue"] = new DayTemplateDto(60, "", "");
        Assert.Equal(0, tuesdayOff.ToTemplate().For(1).AllowanceMin);

        var missing = Rig.Reply();
        missing.Template.Remove("sun");
        Assert.Throws<FormatException>(() => missing.ToTemplate());
        Assert.Throws<FormatException>(() => Rig.Reply(start: "21:00", end: "21:00").ToTemplate());
    }
}

public class UsageLedgerRules
{
    private static readonly DateOnly Day = Rig.Today;

    [Fact]
    public void The_server_raises_a_day_but_never_lowers_it_and_leaves_it_unsent()
    {
        var ledger = new UsageLedger();
        // The local count of 100 beats the server's 50. The server's 150 then raises the day,
        // which stays listed as unsent.
        ledger.Add(Day, 100);
        ledger.MergeServer(Day, 50);
        Assert.Equal(100, ledger.UsedSeconds(Day));
        ledger.MergeServer(Day, 150);
        Assert.Equal([(Day, 150)], ledger.Unsent());
    }

    [Fact]
    public void MarkSent_marks_only_a_day_whose_count_did_not_change_since_the_upload()
    {
        var ledger = new UsageLedger();
        ledger.Add(Day, 100);
        ledger.Add(Day.AddDays(-1), 50);
        // Unsent captures today at 100 and yesterday at 50. Today then moves to 101, so MarkSent
        // clears only yesterday.
        var sent = ledger.Unsent();
        ledger.Add(Day, 1);
        ledger.MarkSent(sent);
        Assert.Equal([(Day, 101)], ledger.Unsent());
    }

    [Fact]
    public void Prune_keeps_seven_days_and_a_snapshot_clamps_negative_counts()
    {
        var ledger = UsageLedger.FromSnapshot(new LedgerSnapshot(
            Enumerable.Range(0, 8).Select(i => new LedgerEntry(Day.AddDays(-i), i == 0 ? -5 : 10, false)).ToList()));
        // Of the eight days stored, pruning on today drops today − 7. Today's −5 reads back as 0,
        // and the expected list runs oldest first.
        ledger.Prune(Day);
        Assert.Equal(Enumerable.Range(0, 7).Select(i => new LedgerEntry(Day.AddDays(-6 + i), i == 6 ? 0 : 10, false)),
            ledger.ToSnapshot().Entries);
    }
}

public class StateStoreRules : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "st-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private static AgentState Paired(string zone) => new()
    {
        ServerUrl = "https://dashboard.example/", DeviceId = "device-1", DeviceToken = "secret-token",
        TimezoneId = zone, Template = Rig.EveryDay(60, "08:00", "21:30"),
    };

    [Fact]
    public void Save_and_load_round_trip_with_the_token_protected_on_disk()
    {
        new StateStore(_dir, new XorProtector()).Save(Paired("UTC"));

        // The identity file must not hold the token in plain text, and a fresh store with the same
        // default key reads it back.
        Assert.DoesNotContain("secret-token", File.ReadAllText(Path.Combine(_dir, StateStore.IdentityFileName)));
        var loaded = new StateStore(_dir, new XorProtector()).Load()!;
        Assert.Equal(("secret-token", "UTC"), (loaded.DeviceToken, loaded.TimezoneId));
        Assert.True(loaded.Template!.ContentEquals(Rig.EveryDay(60, "08:00", "21:30")));
    }

    [Fact]
    public void A_corrupt_state_falls_back_to_the_backup()
    {
        // After two saves the main file is torn, and loading is expected to return the earlier
        // London save, kept as the backup.
        var store = new StateStore(_dir, new XorProtector());
        store.Save(Paired("Europe/London"));
        store.Save(Paired("UTC"));
        File.WriteAllText(store.Path, "{ torn");

        Assert.Equal("Europe/London", new StateStore(_dir, new XorProtector()).Load()!.TimezoneId);
    }

    [Fact]
    public void An_identity_that_cannot_be_unprotected_leaves_the_token_null_and_keeps_the_rest()
    {
        // Key 1 protects and key 2 unprotects, so XorProtector throws on the leading key byte;
        // only the token is expected to be lost.
        new StateStore(_dir, new XorProtector(1)).Save(Paired("UTC"));

        var loaded = new StateStore(_dir, new XorProtector(2)).Load()!;
        Assert.Equal((null, "device-1", "https://dashboard.example/", "UTC"),
            (loaded.DeviceToken, loaded.DeviceId, loaded.ServerUrl, loaded.TimezoneId));
    }

    [Fact]
    public void An_unreadable_pairing_handoff_leaves_the_state_untouched_and_is_deleted()
    {
        // The folder is made here because File.WriteAllText needs it to exist and nothing earlier
        // in this test creates it.
        Directory.CreateDirectory(_dir);
        var path = Path.Combine(_dir, PairingHandoff.FileName);
        File.WriteAllText(path, "not json");
        var state = Paired("UTC");

        Assert.False(PairingHandoff.TryConsume(_dir, new XorProtector(), state));
        Assert.Equal(("secret-token", "device-1"), (state.DeviceToken, state.DeviceId));
        Assert.False(File.Exists(path));
    }
}

public class SyncClientRules
{
    private sealed class HangingHandler : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Task.Delay with Infinite ends only when ct is cancelled, which throws, so the
            // request never completes on its own.
            await Task.Delay(Timeout.Infinite, ct);
            throw new InvalidOperationException();
        }
    }

    private static readonly SyncRequest Request = new("1.0.0", [], new AgentStateReport(false, false));

    [Fact]
    public async Task A_timeout_is_a_failure_but_the_callers_cancel_is_rethrown()
    {
        // HttpClient's 50 ms Timeout cancels the hanging send, which is expected to come back as
        // Failed. A caller token that is already cancelled must surface as
        // OperationCanceledException instead.
        var http = new HttpClient(new HangingHandler()) { Timeout = TimeSpan.FromMilliseconds(50) };
        var client = new SyncClient(http, new Uri("https://dashboard.example/"));

        Assert.IsType<SyncOutcome.Failed>(await client.SyncAsync("t", Request, CancellationToken.None));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            client.SyncAsync("t", Request, new CancellationToken(canceled: true)));
    }

    [Fact]
    public async Task A_pair_refusal_carries_its_status_and_error()
    {
        var dashboard = new QueuedHandler();
        // A 410 Gone response with a JSON error body is expected to become Rejected(410, "used"),
        // compared by value.
        dashboard.Enqueue(HttpStatusCode.Gone, new { error = "used" });
        var client = new SyncClient(new HttpClient(dashboard), new Uri("https://dashboard.example/"));

        Assert.Equal(new PairOutcome.Rejected(410, "used"),
            await client.PairAsync("K7P2M9QX", "pc", "1.0.0", CancellationToken.None));
    }
}

public class TrayTextRules
{
    private static TrayMessage Blocked(BlockReason reason, int? bank = null) =>
        TrayMessage.State(0, "9:30pm", true, reason, bank);

    [Fact]
    public void A_blocked_status_names_its_reason_and_the_bank_when_out_of_time()
    {
        Assert.Equal("PC is off now", TrayText.Status(Blocked(BlockReason.OutsideHours)));
        Assert.Equal("Locked by a parent", TrayText.Status(Blocked(BlockReason.Locked)));
        // With a bank of 5 the out-of-time status appends it; without a bank it stops at the
        // reason.
        Assert.Equal("No time left today · Bank 5 min", TrayText.Status(Blocked(BlockReason.OutOfTime, 5)));
        Assert.Equal("No time left today", TrayText.Status(Blocked(BlockReason.OutOfTime)));
    }

    [Fact]
    public void Durations_pad_minutes_past_an_hour_and_clocks_print_midnight_as_12am()
    {
        // 3660 seconds is 1 hour and 1 minute, with the minutes padded to two digits. A negative
        // count prints as 0m.
        Assert.Equal("1h 01m", TrayText.Duration(3660));
        Assert.Equal("0m", TrayText.Duration(-5));
        Assert.Equal("12:05am", TrayMessage.FormatClock(Rig.Start.Date.AddMinutes(5), TimeZoneInfo.Utc));
    }

    [Fact]
    public void FromLine_gives_null_for_junk_and_for_a_null_line()
    {
        Assert.Null(TrayMessage.FromLine("{ not json"));
        Assert.Null(TrayMessage.FromLine("null"));
    }
}

public class LogonHoursRules
{
    /// <summary>
    /// Reads bit hour % 8 of byte hour / 8, lowest bit first.
    /// </summary>
    private static bool Bit(byte[] mask, int hour) => (mask[hour / 8] & (1 << (hour % 8))) != 0;

    [Fact]
    public void A_days_hours_shift_by_the_utc_offset_and_wrap_past_the_end_of_the_week()
    {
        var plusOne = TimeZoneInfo.CreateCustomTimeZone("plus-one", TimeSpan.FromHours(1), "plus-one", "plus-one");
        // Index 6, Sunday, is widened to the whole day, 0 to 1440 minutes, while the other days
        // keep 08:00–20:30.
        var days = Rig.EveryDay(60, "08:00", "20:30").Days.Select((d, i) => i == 6 ? d with { StartMin = 0, EndMin = 1440 } : d).ToList();

        // Week hours count from Sunday 00:00 UTC, so Monday 06:00 UTC is 24 + 6 = 30 and Saturday
        // 22:00 UTC is 6 × 24 + 22 = 166.
        var mask = LogonHours.Compute(new Template(days), plusOne, Rig.Start);

        // Monday 08:00–20:30 local, padded to 07:00–22:00, is 06:00–21:00 UTC: week hours 30 to 44.
        Assert.Equal([false, true, true, false], new[] { 29, 30, 44, 45 }.Select(h => Bit(mask, h)));
        // Sunday from midnight, padded to 23:00 the day before, starts at Saturday 22:00 UTC: the week wraps.
        Assert.Equal([false, true, true, true], new[] { 165, 166, 167, 0 }.Select(h => Bit(mask, h)));
    }
}

public class SmallRules
{
    [Fact]
    public void The_warning_tracker_rearms_when_the_cutoff_moves_later()
    {
        var tracker = new WarningTracker();
        // 300 seconds left puts the cutoff at Start + 300 s and warns. 290 left with the same
        // cutoff repeats nothing. Two minutes on, 295 left moves the cutoff to Start + 415 s, so
        // the warning is given again.
        Assert.Equal(5, tracker.Check(300, Rig.Start));
        Assert.Null(tracker.Check(290, Rig.Start));
        Assert.Equal(5, tracker.Check(295, Rig.Start.AddMinutes(2)));
    }

    [Fact]
    public void Backoff_doubles_up_to_five_minutes()
    {
        // 30 seconds doubles per attempt and is capped at 300: attempt 3 gives 30 × 8 = 240, and
        // attempt 4 would be 480.
        Assert.Equal([30, 60, 240, 300], new[] { 0, 1, 3, 4 }.Select(n => Backoff.Next(n).TotalSeconds));
    }

    [Fact]
    public void SessionLogic_leaves_admins_out_and_seats_the_first_active_unlocked_kid()
    {
        // The admin is left out of the kid list. Sessions 2 and 3 are locked and away, so 4 is the
        // first kid to count, ahead of the equally eligible 5.
        var decision = SessionLogic.Decide([
            new SessionInfo(1, "parent", true, true, false),
            new SessionInfo(2, "locked", false, true, true),
            new SessionInfo(3, "away", false, false, false),
            new SessionInfo(4, "kid", false, true, false),
            new SessionInfo(5, "sibling", false, true, false)], suspended: false);

        Assert.Equal((true, 4), (decision.CountTime, decision.ActiveKidSessionId));
        Assert.Equal([2, 3, 4, 5], decision.KidSessionIds);
    }

    [Fact]
    public void QrImage_gives_no_image_for_a_blank_or_too_long_url()
    {
        // Whitespace alone and a URL of over 5000 characters both give null rather than an image.
        Assert.Null(QrImage.TryCreatePng(" "));
        Assert.Null(QrImage.TryCreatePng("https://kid.example/" + new string('x', 5000)));
    }
}
