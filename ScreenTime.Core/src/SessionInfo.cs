namespace ScreenTime.Core;

// The seat-relevant facts about one logon session (one user's sitting at
// the machine, local console only — never Remote Desktop). The Windows
// service reads these from the OS; the pure logic takes them as data so
// it is deterministic under test.
public sealed record SessionInfo(int SessionId, string UserName, bool IsAdmin,
                                 bool IsActive, bool IsLocked);
