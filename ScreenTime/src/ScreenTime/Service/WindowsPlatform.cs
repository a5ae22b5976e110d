/*
 * Implements the platform interface on Windows through terminal-services, token and NetAPI calls.
 * GetSessions lists user sessions other than session 0, caching each user's administrator status
 * per session and user name and reading whether the session is locked. For the tray, the shared
 * pipe server is bound for a session first, and the tray executable is started with the session
 * user's token only if no process with its name already runs there. Messages and acknowledgements
 * go through that same pipe server. Logon hours computed from a template are written to every
 * enabled local account that is not an administrator.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using ScreenTime.Core;

namespace ScreenTime.Service;

[SupportedOSPlatform("windows")]
internal sealed class WindowsPlatform : IPlatform
{
    private readonly Log _log;
    private readonly TrayPipeServer _pipes;
    /// <summary>
    /// Process name without the extension, as GetProcessesByName expects.
    /// </summary>
    private const string TrayExeName = "ScreenTime.Tray";

    public WindowsPlatform(Log log, TrayPipeServer pipes)
    {
        _log = log;
        _pipes = pipes;
    }

    /// <summary>
    /// Builtin Administrators is a well-known local SID, so no domain SID is needed to build it.
    /// </summary>
    private static readonly SecurityIdentifier AdminsSid =
        new(WellKnownSidType.BuiltinAdministratorsSid, null);

    /// <summary>
    /// (session id, user name) → is that account a local administrator?
    ///
    /// Memoised because it cannot change under us: moving a user into or
    /// out of Administrators rewrites their token, and their next logon is
    /// a new session id.
    /// </summary>
    private readonly ConcurrentDictionary<(int session, string user), bool> _adminCache = new();

    /// <summary>
    /// Volatile so that a value written by one thread is seen by reads on another through
    /// IsSuspended; nothing else in this class reads it.
    /// </summary>
    private volatile bool _suspended;

    public bool IsSuspended => _suspended;
    public void SetSuspended(bool value) => _suspended = value;

    public void ForgetSession(int sessionId)
    {
        // Matching keys are copied out first and then removed one by one. One session id can hold
        // several entries if different user names were seen under it.
        foreach (var key in _adminCache.Keys.Where(k => k.session == sessionId).ToList())
            _adminCache.TryRemove(key, out _);

        _pipes.Close(sessionId);
    }

    public IReadOnlyList<SessionInfo> GetSessions()
    {
        var sessions = new List<SessionInfo>();
        // Reserved argument 0 and version 1; if enumeration fails, an empty list is returned
        // rather than an error.
        if (!Native.WTSEnumerateSessions(Native.WTS_CURRENT_SERVER_HANDLE, 0, 1, out var list, out var count))
            return sessions;
        try
        {
            // The sessions come back as one contiguous array, so entry i lies at i times the
            // marshalled struct size.
            int size = Marshal.SizeOf<Native.WTS_SESSION_INFO>();
            for (int i = 0; i < count; i++)
            {
                var s = Marshal.PtrToStructure<Native.WTS_SESSION_INFO>(list + i * size);
                if (s.SessionId == 0) continue; // services session
                // Only these three states are kept; listening, idle and other states are skipped.
                if (s.State is not (Native.WTS_CONNECTSTATE_CLASS.Active or Native.WTS_CONNECTSTATE_CLASS.Connected or Native.WTS_CONNECTSTATE_CLASS.Disconnected))
                    continue;
                // A session with no signed-in user yields an empty name and is skipped.
                var user = QueryString(s.SessionId, Native.WTS_INFO_CLASS.WTSUserName);
                if (string.IsNullOrEmpty(user)) continue;
                var domain = QueryString(s.SessionId, Native.WTS_INFO_CLASS.WTSDomainName) ?? "";
                // The factory may run more than once if two callers race, but only one answer is
                // stored and returned.
                bool admin = _adminCache.GetOrAdd((s.SessionId, user),
                    _ => IsAdmin(s.SessionId, domain, user));
                // Only the Active state counts as active; Connected and Disconnected both report
                // false.
                sessions.Add(new SessionInfo(s.SessionId, user, admin, s.State == Native.WTS_CONNECTSTATE_CLASS.Active, IsLocked(s.SessionId)));
            }
        }
        finally { Native.WTSFreeMemory(list); }
        return sessions;
    }

    /// <summary>
    /// Returns null when the query fails; on success the text is copied into a managed string
    /// before the native buffer is freed.
    /// </summary>
    private static string? QueryString(int sessionId, Native.WTS_INFO_CLASS cls)
    {
        if (!Native.WTSQuerySessionInformation(Native.WTS_CURRENT_SERVER_HANDLE, sessionId, cls,
                out var p, out _))
            return null;
        try { return Marshal.PtrToStringUni(p); }
        finally { Native.WTSFreeMemory(p); }
    }

    /// <summary>
    /// Any failed query or unexpected level reports the session as not locked.
    /// </summary>
    private static bool IsLocked(int sessionId)
    {
        if (!Native.WTSQuerySessionInformation(Native.WTS_CURRENT_SERVER_HANDLE, sessionId,
                Native.WTS_INFO_CLASS.WTSSessionInfoEx, out var p, out _))
            return false;
        try
        {
            if (Marshal.ReadInt32(p, 0) != WTSINFOEX_LEVEL1)
                return false;
            return Marshal.ReadInt32(p, SessionFlagsOffset) == WTS_SESSIONSTATE_LOCK;
        }
        finally { Native.WTSFreeMemory(p); }
    }

    private const int WTSINFOEX_LEVEL1 = 1;       // WTSINFOEXW.Level
    /// <summary>
    /// The level-1 record starts at offset 8 because it holds 64-bit time fields, so SessionFlags
    /// comes at 16, after SessionId and SessionState.
    /// </summary>
    private const int SessionFlagsOffset = 16;    // WTSINFOEX_LEVEL1_W.SessionFlags
    private const int WTS_SESSIONSTATE_LOCK = 0;

    /// <summary>
    /// Used only as the cache factory, so its answer, including the exempt fallback, stays for that
    /// session and user until ForgetSession removes it.
    /// </summary>
    private bool IsAdmin(int sessionId, string domain, string user)
    {
        // When the subject is the user this session was opened with, the
        // logon token already carries the answer: Administrators is in the
        // token iff the account is a member, which is exactly the question.
        if (TokenHasAdminsSid(sessionId) is { } inToken) return inToken;

        // No token could be read: answer from name-based local group
        // membership instead, first with the session's domain, then bare.
        string qualified = string.IsNullOrEmpty(domain) ? user : domain + @"\" + user;
        if (LocalGroupsContainAdmins(qualified) is { } local) return local;
        if (LocalGroupsContainAdmins(user) is { } bare) return bare;

        // Neither could be asked: fail safe — exempt from enforcement, which
        // is the more conservative of the two wrong answers (a managed child
        // missing a block) against an administrator who is locked out.
        _log.Warn($"Could not determine whether {domain}\\{user} is an administrator; treating as exempt.");
        return true;
    }

    private static bool? TokenHasAdminsSid(int sessionId)
    {
        if (!Native.WTSQueryUserToken(sessionId, out var token)) return null;
        try
        {
            // This first call passes no buffer only to learn the required size; its failure is
            // expected.
            Native.GetTokenInformation(token, Native.TOKEN_INFORMATION_CLASS.TokenGroups, IntPtr.Zero, 0, out var needed);
            if (needed <= 0) return null;
            var buffer = Marshal.AllocHGlobal(needed);
            try
            {
                if (!Native.GetTokenInformation(token, Native.TOKEN_INFORMATION_CLASS.TokenGroups, buffer, needed, out _))
                    return null;
                // The group list is a 32-bit count followed by an array of SID and attribute
                // pairs. The array starts one pointer size in (4 bytes on 32-bit, 8 on 64-bit)
                // because of alignment.
                int groupCount = Marshal.ReadInt32(buffer);
                int ptrSize = IntPtr.Size;
                int saaSize = Marshal.SizeOf<Native.SID_AND_ATTRIBUTES>();
                for (int i = 0; i < groupCount; i++)
                {
                    var group = Marshal.PtrToStructure<Native.SID_AND_ATTRIBUTES>(buffer + ptrSize + i * saaSize);
                    // Attributes are not examined, so a deny-only Administrators entry also counts
                    // as membership.
                    if (new SecurityIdentifier(group.Sid) == AdminsSid) return true;
                }
                return false;
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        finally { Native.CloseHandle(token); }
    }

    private static string AdminsGroupName()
    {
        // Translation gives a name such as a builtin domain prefix, a backslash and the localised
        // group name; only the part after the last backslash is kept.
        var account = AdminsSid.Translate(typeof(NTAccount)).Value;
        return account.Split('\\').Last();
    }

    /// <summary>
    /// Membership in the well-known local Administrators group, by name.
    /// The name is translated (never assumed "Administrators"): it is
    /// localised on any non-English Windows.
    /// </summary>
    private static bool? LocalGroupsContainAdmins(string user)
    {
        // Level 0 returns one name per group. Indirect membership, for example through a global
        // group, is included. Any non-success code returns null.
        if (Native.NetUserGetLocalGroups(null, user, 0, Native.LG_INCLUDE_INDIRECT,
                out var buf, Native.MAX_PREFERRED_LENGTH, out var entries, out _) != Native.NERR_Success)
            return null;
        try
        {
            string wanted = AdminsGroupName();
            for (int i = 0; i < entries; i++)
            {
                // Each level-0 entry holds a single string pointer, so entry i is at i times the
                // pointer size.
                var name = Marshal.PtrToStringUni(Marshal.ReadIntPtr(buf, i * IntPtr.Size));
                if (string.Equals(name, wanted, System.StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
        finally { Native.NetApiBufferFree(buf); }
    }

    public void Logoff(int sessionId)
    {
        _log.Info($"Signing out session {sessionId}.");
        // With wait false the call returns without waiting for the sign-out to finish.
        if (!Native.WTSLogoffSession(Native.WTS_CURRENT_SERVER_HANDLE, sessionId, wait: false))
            _log.Warn($"WTSLogoffSession({sessionId}) failed: {Marshal.GetLastWin32Error()}");
    }

    // ------------------------------------------------------------ the tray

    public void EnsureTray(int sessionId)
    {
        // Bind (or confirm) the pipe for that session first.
        _pipes.EnsureListening(sessionId);

        // Is a tray already running in this session? If so it will connect.
        foreach (var p in Process.GetProcessesByName(TrayExeName))
        {
            // A matching name in the session is enough; the process is not otherwise checked.
            if (p.SessionId == sessionId) return;
        }

        string exe = Path.Combine(AppContext.BaseDirectory, "ScreenTime.Tray.exe");
        // If the tray executable is missing, nothing is started and nothing is logged.
        if (!File.Exists(exe)) return;

        LaunchInSession(sessionId, exe);
    }

    private void LaunchInSession(int sessionId, string exe)
    {
        if (!Native.WTSQueryUserToken(sessionId, out var userToken)) return;
        IntPtr primary = IntPtr.Zero;
        IntPtr env = IntPtr.Zero;
        try
        {
            // A primary token duplicated from the user's token is what CreateProcessAsUser is
            // given below.
            if (!Native.DuplicateTokenEx(userToken, Native.TOKEN_ALL_ACCESS, IntPtr.Zero,
                    Native.SecurityImpersonation,
                    Native.TokenPrimary, out primary))
                return;

            // The result is not checked; the block is freed in the finally only if one was
            // created.
            Native.CreateEnvironmentBlock(out env, primary, false);

            var si = new Native.STARTUPINFO
            {
                cb = Marshal.SizeOf<Native.STARTUPINFO>(),
                lpDesktop = @"winsta0\default",
            };
            // The command line repeats the quoted path as its first argument and passes the
            // session id.
            string cmd = $"\"{exe}\" --session {sessionId}";
            bool ok = Native.CreateProcessAsUser(primary, exe, cmd, IntPtr.Zero, IntPtr.Zero, false,
                Native.CREATE_NO_WINDOW | Native.CREATE_UNICODE_ENVIRONMENT, env, Path.GetDirectoryName(exe), ref si, out var pi);
            if (ok)
            {
                // Both handles are closed at once; the started process keeps running and this
                // service holds no reference to it.
                Native.CloseHandle(pi.hThread);
                Native.CloseHandle(pi.hProcess);
            }
            else
            {
                _log.Warn($"Starting tray in session {sessionId} failed: {Marshal.GetLastWin32Error()}");
            }
        }
        finally
        {
            if (env != IntPtr.Zero) Native.DestroyEnvironmentBlock(env);
            if (primary != IntPtr.Zero) Native.CloseHandle(primary);
            Native.CloseHandle(userToken);
        }
    }

    public void SendToTray(int sessionId, TrayMessage m) => _pipes.Send(sessionId, m);
    public bool TrayAcked(int sessionId, string blockId) => _pipes.HasAck(sessionId, blockId);

    // ----------------------------------------------------------- logon hours

    public void ApplyLogonHours(Template t, TimeZoneInfo tz)
    {
        // The schedule is worked out for the current UTC instant in the given time zone.
        var bitmap = LogonHours.Compute(t, tz, DateTimeOffset.UtcNow);
        SetLogonHours(_log, bitmap);
    }

    /// <summary>Restore hours to unrestricted.</summary>
    public static void ResetLogonHours(Log log) => SetLogonHours(log, LogonHours.AllowAll());

    /// <summary>
    /// A single unmanaged copy of the bitmap is shared by every account and freed after the loop.
    /// The user enumeration runs lazily inside this try, so its exceptions are logged here too.
    /// </summary>
    private static void SetLogonHours(Log log, byte[] bitmap)
    {
        try
        {
            var ptr = Marshal.AllocHGlobal(bitmap.Length);
            try
            {
                Marshal.Copy(bitmap, 0, ptr, bitmap.Length);
                foreach (var name in NonAdminLocalUsers())
                {
                    // 168 units per week means one bit per hour of the week, which is 21 bytes.
                    var info = new Native.USER_INFO_1020
                    {
                        usri1020_units_per_week = 168,
                        usri1020_logon_hours = ptr,
                    };
                    // A failure for one account is logged and the loop moves on to the next.
                    int rc = Native.NetUserSetInfo(null, name, 1020, ref info, out _);
                    if (rc != Native.NERR_Success) log.Warn($"Setting logon hours for '{name}' failed: {rc}");
                }
            }
            finally { Marshal.FreeHGlobal(ptr); }
        }
        catch (Exception ex) { log.Warn("Applying logon hours failed: " + ex.Message); }
    }

    private static IEnumerable<string> NonAdminLocalUsers()
    {
        int resume = 0;
        // Only normal user accounts are requested, with the whole list asked for in one call.
        if (Native.NetUserEnum(null, 1, Native.FILTER_NORMAL_ACCOUNT, out var buf, Native.MAX_PREFERRED_LENGTH,
                out var entries, out _, ref resume) != Native.NERR_Success)
            yield break;
        // Names are copied into a managed list so the native buffer is freed before the slower
        // per-user group lookups and before anything is yielded.
        var names = new List<string>();
        try
        {
            int size = Marshal.SizeOf<Native.USER_INFO_1>();
            for (int i = 0; i < entries; i++)
            {
                var u = Marshal.PtrToStructure<Native.USER_INFO_1>(buf + i * size);
                if ((u.usri1_flags & Native.UF_ACCOUNTDISABLE) != 0) continue; // disabled: irrelevant
                names.Add(u.usri1_name);
            }
        }
        finally { Native.NetApiBufferFree(buf); }
        foreach (var name in names)
            if (LocalGroupsContainAdmins(name) is false) yield return name;
    }
}
