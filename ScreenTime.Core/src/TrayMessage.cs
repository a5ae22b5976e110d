using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ScreenTime.Core;

/// <summary>
/// One newline-delimited JSON message on TimeGuard’s private interactive-session channel.
///
/// This is the whole IPC surface: nothing listens on the network, parents never see it, and
/// losing a message costs at most one refresh (the service keeps enforcing whether or not the
/// tray hears about it). So the protocol is deliberately the dumbest thing that works, and
/// kept in the shared library, without depending on Windows-only code, so it is unit-tested on
/// Linux exactly like <see cref="ScreenTimeMath"/>.
/// </summary>
public sealed record TrayMessage(
    string Type,
    int? TimeLeftSeconds = null,
    string? CutoffLocal  = null,     // wall-clock "9:30pm" of today’s curfew end, if curfewed
    bool?  Blocked       = null,
    string? Reason       = null,     // BlockReason.ToString()
    int?   Minutes       = null,     // warning lead time, or bonus size
    string? Note         = null,
    string? BlockId      = null,
    string? Message      = null,
    int?   BankMinutes   = null,     // banked minutes remaining today, shown in the tray
    string? KidLinkUrl   = null)
{
    /// <summary>The blocked line for a kid with no time left.</summary>
    public const string NoTimeLeft = "No time left today. Ask a parent.";

    // ---- builders, so call sites read as intent, not as record syntax ------------------------

    public static TrayMessage State(int timeLeft, string? cutoffLocal, bool blocked, BlockReason reason,
                                    int? bankMinutes = null, string? kidLinkUrl = null)
        => new("state", timeLeft, cutoffLocal, blocked, reason.ToString(), null, null, null, null, bankMinutes, kidLinkUrl);

    /// <summary>
    /// Only Type and Minutes are set; the other fields stay null.
    /// </summary>
    public static TrayMessage Warning(int minutes)
        => new("warning", Minutes: minutes);

    public static TrayMessage Bonus(int minutes, string? note)
        => new("bonus", Minutes: minutes, Note: note);

    /// <summary>A block notice: which block, and the message to show with it.</summary>
    public static TrayMessage BlockedNotice(string blockId, string message)
        => new("blocked", BlockId: blockId, Message: message);

    /// <summary>Acknowledges the block with this id.</summary>
    public static TrayMessage Ack(string blockId) => new("ack", BlockId: blockId);

    // ---- wire codec ---------------------------------------------------------------------------

    public string ToLine() => JsonSerializer.Serialize(this, Contract.Json);

    /// <summary>Null for a line we don’t understand, so an upgrade in one direction can’t wedge the other.</summary>
    public static TrayMessage? FromLine(string line)
    {
        // Malformed JSON and a literal "null" line both come back as null, so callers must
        // null-check.
        try { return JsonSerializer.Deserialize<TrayMessage>(line, Contract.Json); }
        catch (JsonException) { return null; }
    }

    /// <summary>"9:30pm" for the moment the PC locks, in the profile’s wall-clock timezone.</summary>
    public static string FormatClock(DateTimeOffset utc, TimeZoneInfo tz)
    {
        // ConvertTime applies the profile's zone, including its daylight-saving offset at that
        // instant, not the machine's zone.
        var local = TimeZoneInfo.ConvertTime(utc, tz);
        // Hours 0 and 12 both print as 12: 00:05 becomes "12:05am", 12:30 becomes "12:30pm".
        var hour = local.Hour % 12 == 0 ? 12 : local.Hour % 12;
        // Invariant culture keeps digits and separators fixed whatever the machine's locale is.
        return FormattableString.Invariant($"{hour}:{local.Minute:00}{(local.Hour < 12 ? "am" : "pm")}");
    }
}
