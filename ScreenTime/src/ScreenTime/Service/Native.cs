/*
 * Declares Win32 entry points and native layouts for interop. It covers session enumeration, query
 * and logoff from wtsapi32, turning a user token into a process from advapi32 and userenv, handle
 * closing, and local account queries and logon-hours updates from netapi32. Buffers from WTS calls
 * are released with WTSFreeMemory and those from Net calls with NetApiBufferFree. Environment
 * blocks go back through DestroyEnvironmentBlock, and tokens and process handles through
 * CloseHandle.
 */
using System.Runtime.InteropServices;

namespace ScreenTime.Service;

/// <summary>P/Invoke surface for session detection and user-token based process launch.</summary>
internal static class Native
{
    /// <summary>
    /// Session flag values: 0 means locked and 1 unlocked.
    /// </summary>
    public const int WTS_SESSIONSTATE_LOCK = 0;
    public const int WTS_SESSIONSTATE_UNLOCK = 1;

    /// <summary>
    /// Fills ppSessionInfo with count WTS_SESSION_INFO records placed back to back. They are walked
    /// by struct size, and the block is freed with WTSFreeMemory.
    /// </summary>
    [DllImport("wtsapi32.dll", SetLastError = true)]
    public static extern bool WTSEnumerateSessions(IntPtr hServer, int reserved, int version, out IntPtr ppSessionInfo, out int count);

    /// <summary>
    /// What the buffer holds depends on infoClass; for user and domain names it is a Unicode
    /// string. bytes is its length, and the buffer must be freed with WTSFreeMemory.
    /// </summary>
    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, WTS_INFO_CLASS infoClass, out IntPtr buffer, out int bytes);

    [DllImport("wtsapi32.dll")]
    public static extern void WTSFreeMemory(IntPtr memory);

    /// <summary>Log a session off. The user gets no warning — the caller must have warned via the tray.</summary>
    [DllImport("wtsapi32.dll", SetLastError = true)]
    public static extern bool WTSLogoffSession(IntPtr hServer, int sessionId, bool wait);

    /// <summary>
    /// Returns the primary token of the user logged on to the session. It needs the SeTcbPrivilege
    /// that LocalSystem holds, and the handle must be closed with CloseHandle, as PipeSecurityFor
    /// does.
    /// </summary>
    [DllImport("wtsapi32.dll", SetLastError = true)]
    public static extern bool WTSQueryUserToken(int sessionId, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool GetTokenInformation(IntPtr token, TOKEN_INFORMATION_CLASS cls, IntPtr info, int length, out int returnLength);

    /// <summary>
    /// With TOKEN_ALL_ACCESS, SecurityImpersonation and TokenPrimary, turns a user token into a
    /// primary token that CreateProcessAsUser accepts.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool DuplicateTokenEx(IntPtr existing, int desiredAccess, IntPtr attributes, int impersonationLevel, int tokenType, out IntPtr newToken);

    /// <summary>
    /// Starts a process under the token. With CREATE_UNICODE_ENVIRONMENT the environment block
    /// comes from CreateEnvironmentBlock, and both handles returned in PROCESS_INFORMATION must be
    /// closed afterwards.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool CreateProcessAsUser(
        IntPtr token, string? applicationName, string commandLine,
        IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles,
        uint creationFlags, IntPtr environment, string? currentDirectory,
        ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

    /// <summary>
    /// Builds the user's environment from the token; inherit false leaves out the calling process's
    /// variables.
    /// </summary>
    [DllImport("userenv.dll", SetLastError = true)]
    public static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    public static extern bool DestroyEnvironmentBlock(IntPtr environment);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Net functions return a status code (NERR_Success on success) instead of setting the last
    /// error, which is why SetLastError is absent. With LG_INCLUDE_INDIRECT, groups reached through
    /// nesting are included.
    /// </summary>
    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    public static extern int NetUserGetLocalGroups(
        string? server, string user, int level, int flags,
        out IntPtr buffer, int prefMaxLen, out int entriesRead, out int totalEntries);

    /// <summary>
    /// With MAX_PREFERRED_LENGTH one call can return every entry. resumeHandle starts at 0 and
    /// continues an enumeration that returned only part of the data.
    /// </summary>
    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    public static extern int NetUserEnum(
        string? server, int level, int filter, out IntPtr buffer, int prefMaxLen,
        out int entriesRead, out int totalEntries, ref int resumeHandle);

    /// <summary>
    /// Level 1020 writes only the logon-hours fields. On failure, parmErr identifies the rejected
    /// field.
    /// </summary>
    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    public static extern int NetUserSetInfo(string? server, string user, int level, ref USER_INFO_1020 info, out int parmErr);

    [DllImport("netapi32.dll")]
    public static extern int NetApiBufferFree(IntPtr buffer);

    /// <summary>
    /// Success code; -1 lets the API size the buffer itself; indirect group membership; ordinary
    /// user accounts only; the disabled bit tested in usri1_flags.
    /// </summary>
    public const int NERR_Success = 0;
    public const int LG_INCLUDE_INDIRECT = 1;
    public const int MAX_PREFERRED_LENGTH = -1;
    public const int FILTER_NORMAL_ACCOUNT = 2;
    public const int UF_ACCOUNTDISABLE = 2;

    /// <summary>
    /// Field order must match the native record; string fields are marshalled from the pointers in
    /// it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct USER_INFO_1
    {
        public string usri1_name;
        public string usri1_password;
        public int usri1_password_age;
        public int usri1_priv;
        public string usri1_home_dir;
        public string usri1_comment;
        public int usri1_flags;
        public string usri1_script_path;
    }

    /// <summary>USER_INFO_1020: the two fields that gate/allow logon.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct USER_INFO_1020
    {
        /// <summary>
        /// Gives how many bits the bitmap at logon_hours holds. A week has 7 × 24 = 168 hours, so
        /// hourly granularity means 168 bits, or 21 bytes.
        /// </summary>
        public int usri1020_units_per_week;
        public IntPtr usri1020_logon_hours;
    }

    /// <summary>
    /// Zero selects the local machine for the WTS calls.
    /// </summary>
    public static readonly IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;
    /// <summary>
    /// Access mask, impersonation level and token type for DuplicateTokenEx.
    /// </summary>
    public const int TOKEN_ALL_ACCESS = 0xF01FF;
    public const int SecurityImpersonation = 2;
    public const int TokenPrimary = 1;
    /// <summary>
    /// The first flag must accompany a Unicode environment block; the second starts a console
    /// program without a console window.
    /// </summary>
    public const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
    public const uint CREATE_NO_WINDOW = 0x08000000;

    /// <summary>
    /// Only the class used is declared; its value must match the native enum.
    /// </summary>
    public enum TOKEN_INFORMATION_CLASS { TokenGroups = 2 }

    /// <summary>
    /// Element of the TOKEN_GROUPS array. Sid points into the same buffer, so it is valid only
    /// until that buffer is freed.
    /// </summary>
    public struct SID_AND_ATTRIBUTES
    {
        public IntPtr Sid;
        public uint Attributes;
    }

    /// <summary>
    /// Members take native values by position from 0 (Active 0, Disconnected 4), so reordering
    /// would misread states.
    /// </summary>
    public enum WTS_CONNECTSTATE_CLASS
    {
        Active, Connected, ConnectQuery, Shadow, Disconnected, Idle, Listen, Reset, Down, Init
    }

    public enum WTS_INFO_CLASS
    {
        WTSUserName = 5,
        WTSDomainName = 7,
        WTSSessionInfoEx = 25,
    }

    /// <summary>
    /// Matches the records from WTSEnumerateSessions. pWinStationName points into that block and
    /// must be read before the block is freed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WTS_SESSION_INFO
    {
        public int SessionId;
        public IntPtr pWinStationName;
        public WTS_CONNECTSTATE_CLASS State;
    }

    /// <summary>
    /// cb must hold the struct's marshalled size before the call. lpDesktop selects the desktop the
    /// new process appears on.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow;
        public short cbReserved2;
        public IntPtr lpReserved2;
        public IntPtr hStdInput, hStdOutput, hStdError;
    }

    public struct PROCESS_INFORMATION
    {
        public IntPtr hProcess;
        public IntPtr hThread;
        public int dwProcessId;
        public int dwThreadId;
    }
}
