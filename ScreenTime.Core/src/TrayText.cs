namespace ScreenTime.Core;

/// <summary>
/// The kid-facing words the tray shows, kept out of the Windows tray icon so they are testable
/// on Linux with the rest of the shared library. The tray window renders what this returns.
/// </summary>
public static class TrayText
{
    /// <summary>"1h 24m", or "14m" under an hour.</summary>
    public static string Duration(int seconds)
    {
        // Negative seconds show as 0m, and partial minutes are truncated: 119s is "1m".
        var m = Math.Max(0, seconds) / 60;
        // Minutes get two digits past an hour: 3660s gives "1h 01m", 840s gives "14m".
        return m >= 60 ? $"{m / 60}h {m % 60:00}m" : $"{m}m";
    }

    /// <summary>The hover tooltip, and the single status line when nothing is blocked.</summary>
    public static string Status(TrayMessage state)
    {
        // A null Blocked counts as not blocked.
        if (state.Blocked == true)
            // A kid opening the tray reasonably expects to see WHY the PC is locked. The service
            // names the reason, and the kid-facing words are here where they are testable, rather
            // than reaching for NoTimeLeft because nothing better was on hand.
            return state.Reason switch
            {
                "OutsideHours" => "PC is off now",          // honest during a curfew
                "Locked"       => "Locked by a parent",
                _              => state.BankMinutes is { } bank
                                    ? $"No time left today · Bank {bank} min"
                                    : "No time left today",
            };

        // A missing time left shows as "0m left today".
        var left = Duration(state.TimeLeftSeconds ?? 0) + " left today";
        var cutoff = state.CutoffLocal is { } c ? left + " · PC off at " + c : left;

        // The bank, but only when the service sent one.
        return state.BankMinutes is { } shown ? $"{cutoff} · Bank {shown} min" : cutoff;
    }

    /// <summary>
    /// Only exactly 1 is singular; 0 reads "0 minutes left".
    /// </summary>
    public static string Warning(int minutes)
        => minutes == 1 ? "1 minute left" : $"{minutes} minutes left";

    /// <summary>"+15 min added — keep watching", or just "+15 min added" without a note.</summary>
    public static string Bonus(TrayMessage bonus)
        => string.IsNullOrWhiteSpace(bonus.Note)
            ? $"+{bonus.Minutes} min added"
            : $"+{bonus.Minutes} min added — {bonus.Note}";
}
