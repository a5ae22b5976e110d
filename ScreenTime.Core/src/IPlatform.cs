/*
 * Declares contracts only: per-session platform and tray operations keyed by session id, a
 * cancellable token-based sync call, and a byte protect/unprotect pair.
 */
namespace ScreenTime.Core;

public interface IPlatform
{
    IReadOnlyList<SessionInfo> GetSessions();
    bool IsSuspended { get; }
    void Logoff(int sessionId);
    void EnsureTray(int sessionId);
    void SendToTray(int sessionId, TrayMessage m);
    bool TrayAcked(int sessionId, string blockId);
    void ApplyLogonHours(Template t, TimeZoneInfo tz);
}

public interface ISyncApi
{
    Task<SyncOutcome> SyncAsync(string token, SyncRequest req, CancellationToken ct);
}

public interface ISecretProtector
{
    byte[] Protect(byte[] data);
    byte[] Unprotect(byte[] data);
}

