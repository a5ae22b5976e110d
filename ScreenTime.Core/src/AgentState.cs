namespace ScreenTime.Core;

// Everything the agent keeps on disk between ticks. One instance per machine.
public sealed class AgentState
{
    /// <summary>
    /// Null until the device is enrolled; the fields below are filled as syncs succeed.
    /// </summary>
    public string? ServerUrl { get; set; }
    public string? DeviceId { get; set; }
    public string? DeviceToken { get; set; }
    public string? TimezoneId { get; set; }   // offline clock fallback
    public Template? Template { get; set; }   // last synced template
    public TodayBudget? LastBudget { get; set; }
    public LedgerSnapshot? Ledger { get; set; }
    /// <summary>
    /// A clock reading earlier than this anchor is treated as a rollback.
    /// </summary>
    public DateTimeOffset? LastTrusted { get; set; }   // anchor for rollback detection
    public DateTimeOffset? LockedUntil { get; set; }   // set on rollback or tampering
    public int? BankMinutes { get; set; }              // banked minutes
    public string? KidLinkUrl { get; set; }
    public DateTimeOffset? LastTick { get; set; }
    // Seconds counted while there is no family timezone yet, against LastBudget.
    public long CurrentTotalSecs { get; set; }
    // Credited bonus ids, kept so that a bonus is not granted twice.
    public List<string> SeenBonusIds { get; set; } = new();
}
