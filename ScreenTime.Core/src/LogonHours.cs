namespace ScreenTime.Core;

/// 168-bit LOGON_HOURS mask: bit = floor(weekday*24 + utcHour) in a FIXED UTC reference.
/// Pure function of (template, tz, referenceUtc).
public static class LogonHours
{
    private const int HoursPerWeek = 168;
    private const int PadMinutes = 60;          // ±1 h in utc_min space

    /// Weekday index: 0 = Monday, 1 = Tuesday, … 6 = Sunday (matches <see cref="Evaluator.WeekdayIndex"/>).
    public static byte[] Compute(Template t, TimeZoneInfo tz, DateTimeOffset referenceUtc)
    {
        // 21 bytes × 8 bits = 168, one bit per hour of the week.
        var mask = new byte[21];
        // Fixed UTC reference: DST-stable, republish-idempotent.
        var offMin = (int)tz.GetUtcOffset(referenceUtc).TotalMinutes;

        for (int i = 0; i < 7; i++)                     // weekday index, Mon=0
        {
            var day = t.For(i);
            // The mask week starts on Sunday, so Monday (i=0) begins at minute 1440. PadMinutes
            // also serves as minutes-per-hour here.
            var dayBase = ((i + 1) % 7) * 24 * PadMinutes;          // next day, Sun = 0
            var lo = FloorHour(day.StartMin) - PadMinutes;          // start - 1 h
            var hi = CeilHour(day.EndMin) + PadMinutes;             // end + 1 h, rounded to WHOLE utc hour
            // Example: Monday 08:00–20:30 with offMin=+60 gives lo=420 and hi=1320. That yields
            // startHour=floor(1800/60)=30 and endHour=ceil(2700/60)=45, so bits 30..44 are set.
            var startHour = FloorDiv(dayBase + lo - offMin, PadMinutes);
            var endHour = CeilDiv(dayBase + hi - offMin, PadMinutes);  // exclusive
            for (int oh = startHour; oh < endHour; oh++)
            {
                // Wraps hours that fall before Sunday 00:00 UTC or past the end of the week. C# %
                // can return a negative value.
                var bit = ((oh % HoursPerWeek) + HoursPerWeek) % HoursPerWeek;
                mask[bit / 8] |= (byte)(1 << (bit % 8));
            }
        }
        return mask;
    }

    /// The no-op mask: every hour of the week allowed.
    public static byte[] AllowAll() => Enumerable.Repeat((byte)0xFF, 21).ToArray();

    private static int FloorHour(int min) => min / PadMinutes * PadMinutes;
    private static int CeilHour(int min) => (min + PadMinutes - 1) / PadMinutes * PadMinutes;
    /// <summary>
    /// Floor division through double, because integer / truncates toward zero for negative values.
    /// </summary>
    private static int FloorDiv(int a, int b) => (int)Math.Floor(a / (double)b);
    private static int CeilDiv(int a, int b) => (int)Math.Ceiling(a / (double)b);
}
