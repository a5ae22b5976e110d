/*
 * Holds the default dashboard address and the agent's data folder under the machine-wide
 * application data directory. It creates that folder and replaces its owner and access list so
 * only SYSTEM and Administrators have access.
 */
namespace ScreenTime.Shared;

using System.IO;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

[SupportedOSPlatform("windows")]
public static class AgentPaths
{
    public const string DefaultServerUrl = "https://screentime.example/";

    public static string DataDir => Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "ScreenTime");

    /// <summary>Creates the per-device dir with SYSTEM+Administrators only — not inherited.</summary>
    public static void EnsureSecureDataDir()
    {
        var dir = new DirectoryInfo(DataDir);
        // Creation is skipped if the folder exists, but the access list below is rewritten on
        // every call.
        if (!dir.Exists) dir.Create();

        var security = new System.Security.AccessControl.DirectorySecurity();
        security.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
        // Blocking inheritance without copying drops the parent's entries, so only the two rules
        // added below apply.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
        {
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(sid, null),
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }
        // Failures here surface as exceptions such as UnauthorizedAccessException, which PairAsync
        // reports as a save error.
        dir.SetAccessControl(security);
    }
}
