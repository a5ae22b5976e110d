namespace ScreenTime.Core;

/// <summary>
/// TimeLeftSeconds is never meant to exceed RemainingSeconds, since it is the allowance clipped to
/// the window.
/// </summary>
public sealed record Evaluation(
    DateOnly Date,
    int RemainingSeconds,        // remaining allowance (spending may still be blocked by the window)
    int TimeLeftSeconds,         // "have N more minutes today" = remaining ∩ window, in seconds
    DateTimeOffset? WindowEnd,   // today's usable-window end, null when there is no window today
    bool Blocked,
    BlockReason Reason,
    DateTimeOffset? NextAllowedStart);
