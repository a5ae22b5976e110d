namespace ScreenTime.Shared;

using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using ScreenTime.Core;

/// <summary>DPAPI (machine scope) — blob is only readable on this PC.</summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiProtector : ISecretProtector
{
    // Fixed optional entropy so blobs are useless off this application's context.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ScreenTime.v1");

    /// <summary>
    /// Machine scope means any process on this PC that passes the same entropy can decrypt the
    /// blob, not only the account that wrote it.
    /// </summary>
    public byte[] Protect(byte[] data) => ProtectedData.Protect(data, Entropy, DataProtectionScope.LocalMachine);
    public byte[] Unprotect(byte[] data) => ProtectedData.Unprotect(data, Entropy, DataProtectionScope.LocalMachine);
}
