namespace ScreenTime.Core;

/// <summary>What happened when the agent tried to pair.</summary>
public abstract record PairOutcome
{
    /// <summary>
    /// Paired: the server issued this device id and the token later syncs send as a bearer
    /// credential.
    /// </summary>
    public sealed record Ok(string DeviceId, string DeviceToken) : PairOutcome;
    public sealed record Rejected(int Status, string? Error) : PairOutcome;
    public sealed record Failed(string Reason) : PairOutcome;
}
