using System.Text.Json;
using System.Text.Json.Serialization;

namespace ScreenTime.Core;

/// <summary>Usage the agent publishes for one day.</summary>
public sealed record UsageItem(DateOnly Date, int UsedSeconds);

/// <summary>Agent state sent on every sync: active_kid_session, blocked.</summary>
public sealed record AgentStateReport(bool ActiveKidSession, bool Blocked);

/// <summary>A day: allowance_min / start / end, empty string meaning "off that day".</summary>
public sealed record DayTemplateDto(int AllowanceMin, string Start, string End);

/// <summary>A bonus credit to greet the kid with.</summary>
public sealed record BonusEvent(string Id, int Minutes, string Note, DateTimeOffset At);



/// <summary>The wire contract in code form. Single source of truth inside the agent.</summary>
public static class Contract
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.Never // always emit state fields (see SyncRequest docs)
    };

    public static readonly string[] WeekdayKeys =
        ["mon", "tue", "wed", "thu", "fri", "sat", "sun"];

    public static int ParseHhmm(string s)
    {
        // Requires exactly HH:MM with two digits each side; 24:00 is accepted as end-of-day,
        // anything past it is rejected.
        if (s.Length != 5 || s[2] != ':'
            || !int.TryParse(s.AsSpan(0, 2), out var h) || !int.TryParse(s.AsSpan(3, 2), out var m)
            || m > 59 || h > 24 || (h == 24 && m != 0))
            throw new FormatException($"Invalid time '{s}'");
        // Minutes since midnight, for example "07:30" gives 450 and "24:00" gives 1440.
        return h * 60 + m;
    }
}

/// <summary>Sync request.</summary>
public sealed record SyncRequest(
    string AgentVersion,
    IReadOnlyList<UsageItem> Usage,
    AgentStateReport State);
