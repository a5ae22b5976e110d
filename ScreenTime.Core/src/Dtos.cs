using System.Text.Json;

namespace ScreenTime.Core;

public sealed record TodayDto(DateOnly Date, int BudgetSeconds, int UsedSeconds, IReadOnlyList<BonusEvent> BonusEvents);

public sealed record SyncResponse(
    DateTimeOffset ServerTime,
    string Timezone,
    Dictionary<string, DayTemplateDto> Template,
    TodayDto Today,
    DateTimeOffset? LockedUntil = null,
    int? BankMinutes = null,
    string? KidLinkUrl = null)
{
    /// Converts the DTO's string-keyed template into the evaluator's typed weekday table.
    public Template ToTemplate() => new(Contract.WeekdayKeys.Select(k =>
    {
        // A missing weekday fails the whole conversion, so no partial template can reach the
        // evaluator.
        if (!Template.TryGetValue(k, out var d))
            throw new FormatException($"Template is missing '{k}'");
        // Empty start and end mark a day off: no allowance and no window.
        if (d.Start == "" && d.End == "") return new DaySchedule(0, 0, 0);
        var s = Contract.ParseHhmm(d.Start);
        var e = Contract.ParseHhmm(d.End);
        // Start must be strictly before end, so zero-length or overnight windows are rejected. A zero
        // allowance is accepted and marks a day with no access.
        if (s >= e || d.AllowanceMin < 0)
            throw new FormatException($"Invalid template day '{k}'");
        return new DaySchedule(d.AllowanceMin, s, e);
    }).ToArray());
}

public sealed record PairRequest(string Code, string MachineName, string AgentVersion);
public sealed record PairResponse(string DeviceId, string DeviceToken);
