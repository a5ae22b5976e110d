namespace ScreenTime.Core;

public static class Evaluator
{
    /// <summary>
    /// The calendar date in the family's zone, not the machine's. Usage counters reset on this
    /// date.
    /// </summary>
    public static DateOnly FamilyDate(DateTimeOffset nowUtc, TimeZoneInfo tz) =>
        DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(nowUtc, tz).DateTime);

    /// DayOfWeek enum (Sun=0..Sat=6) → Monday-first index (Mon=0..Sun=6).
    public static int WeekdayIndex(DateOnly d) => ((int)d.DayOfWeek + 6) % 7;

    public static DateTimeOffset LocalToUtc(DateOnly date, int minutes, TimeZoneInfo tz)
    {
        var local = date.ToDateTime(TimeOnly.MinValue).AddMinutes(minutes);
        // Normalise Kind to Unspecified: DateTimeOffset.ToUniversalTime() sets Kind=Utc, which
        // makes ConvertTimeToUtc treat the value as UTC directly (no timezone shift).
        local = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
        // Times that fall in a spring-forward gap do not exist locally. They are pushed forward in
        // 30-minute steps until a valid local time is reached.
        while (tz.IsInvalidTime(local))
            local = local.AddMinutes(30);
        return new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(local, tz), TimeSpan.Zero);
    }

    /// <summary>No zone or no template yet: nothing to enforce.</summary>
    public static readonly Evaluation Unavailable =
        new(default, 0, 0, null, false, BlockReason.None, null);

    /// Year-9999 sentinel = indefinite lock (no end time).
    public static bool IsIndefinite(DateTimeOffset lockedUntil) => lockedUntil.Year >= 9999;

    public static Evaluation Evaluate(DateTimeOffset nowUtc, TimeZoneInfo familyTz, Template t,
        TodayBudget? serverBudget, int usedSecondsToday, DateTimeOffset? lockedUntil = null)
    {
        var date = FamilyDate(nowUtc, familyTz);
        var day = t.For(WeekdayIndex(date));
        // A server budget only counts for the family date it was issued for. A budget left over
        // from yesterday falls back to the template allowance.
        var budget = serverBudget is not null && serverBudget.Date == date
            ? serverBudget.BudgetSeconds : day.AllowanceMin * 60;
        var remaining = Math.Max(0, budget - usedSecondsToday);
        var end = LocalToUtc(date, day.EndMin, familyTz);

        // Parent lock overrides everything: no countdown, warnings, or fresh notes.
        if (lockedUntil is { } lu && nowUtc < lu)
            return new Evaluation(date, remaining, 0, end, true, BlockReason.Locked,
                IsIndefinite(lu) ? null : lu);

        var start = LocalToUtc(date, day.StartMin, familyTz);
        var inWindow = nowUtc >= start && nowUtc < end;
        // An exhausted budget outranks the hours check, so the reason shown is OutOfTime
        // even inside the window.
        var block = remaining == 0 ? BlockReason.OutOfTime
                  : !inWindow ? BlockReason.OutsideHours
                  : BlockReason.None;

        if (block == BlockReason.None)
            return new Evaluation(date, remaining,
                TimeLeftSeconds: Math.Min(remaining, (int)Math.Floor((end - nowUtc).TotalSeconds)),
                WindowEnd: end, Blocked: false, Reason: block, NextAllowedStart: null);

        // Any block must show a next-allowed banner; tomorrow's window is the fallback case.
        var next = block == BlockReason.OutsideHours && nowUtc < start
            ? start
            : NextStartAfter(date, t, familyTz);
        return new Evaluation(date, remaining, 0, end, true, block, next);
    }

    private static DateTimeOffset? NextStartAfter(DateOnly today, Template t, TimeZoneInfo tz)
    {
        // Seven days are checked, so the same weekday next week is included. The result is null
        // only when every day has zero allowance.
        for (int i = 1; i <= 7; i++)
        {
            var d = today.AddDays(i);
            var day = t.For(WeekdayIndex(d));
            if (day.AllowanceMin > 0) return LocalToUtc(d, day.StartMin, tz);
        }
        return null;
    }
}
