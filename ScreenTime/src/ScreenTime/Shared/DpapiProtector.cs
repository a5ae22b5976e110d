using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using ScreenTime.Core;

namespace ScreenTime.Shared;

/// <summary>
/// Encrypts with DPAPI under the machine scope: any process on this machine can decrypt, while
/// the file is useless if lifted off the device since the key material never leaves it.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiProtector : ISecretProtector
{
    /// <summary>
    /// The entropy is part of what is needed to decrypt; changing this string makes all existing
    /// protected data unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ScreenTime.v1");

    /// <summary>
    /// LocalMachine scope lets the service decrypt no matter which account wrote the data, but the
    /// blob cannot be decrypted on another machine.
    /// </summary>
    public byte[] Protect(byte[] data) =>
        ProtectedData.Protect(data, Entropy, DataProtectionScope.LocalMachine);

    public byte[] Unprotect(byte[] data) =>
        ProtectedData.Unprotect(data, Entropy, DataProtectionScope.LocalMachine);
}
