using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace ScreenTime.Shared;

/// <summary>
/// Filesystem locations used by the agent. The data directory holds the DPAPI-encrypted state
/// and log, so it is ACL'd to SYSTEM + Administrators only — a child logged in as a standard user
/// must not be able to read the device token.
/// </summary>
[SupportedOSPlatform("windows")]
public static class AgentPaths
{
    public static string DataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ScreenTime");

    /// <summary>Default API endpoint, used before the device has been paired (production).</summary>
    public const string DefaultServerUrl = "https://screentime.example/";

    /// <summary>
    /// Idempotent: runs on every start and reapplies the ACL even when the directory already
    /// exists, so a loosened ACL is replaced each time.
    /// </summary>
    public static void EnsureSecureDataDir()
    {
        var info = new DirectoryInfo(DataDir);
        if (!info.Exists) info.Create();

        var security = new DirectorySecurity();
        security.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
        // Protecting the ACL drops inherited entries from ProgramData; without this, Users would
        // keep their inherited read access.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        // Only these two principals get an allow entry; because inherited entries are removed,
        // every other account is denied by default.
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
        {
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(sid, null),
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }
        info.SetAccessControl(security);
    }
}
