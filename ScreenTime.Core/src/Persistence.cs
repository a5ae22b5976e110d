using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ScreenTime.Core;

/// <summary>
/// Crash-safe persistence of the agent's state. A raw File.WriteAllText that dies halfway
/// corrupts the file, and the device must not lose its state if the power drops. Writes go
/// to a sibling .tmp first and are moved over the live file in one rename; a bad read falls
/// back to the previous good copy instead of losing the template (which is the one thing
/// worth never losing).
///
/// The device token is protected with the platform's ISecretProtector before it is written.
/// </summary>
public sealed class StateStore(string dir, ISecretProtector protector)
{
    public const string FileName = "state.json";

    public string Path => System.IO.Path.Combine(dir, FileName);
    string BackupPath => Path + ".bak";

    /// <summary>
    /// The three pieces of device identity (server URL, device id, protected token) live in
    /// their own file, apart from the template, budget and counters.
    /// </summary>
    public const string IdentityFileName = "identity.json";
    string IdentityPath => System.IO.Path.Combine(dir, IdentityFileName);

    /// <summary>
    /// Save can be called often with the device identity unchanged — rewriting and flushing
    /// an identical file each time wears the disk needlessly. Tracks the last persisted
    /// identity and skips when unchanged.
    /// </summary>
    string _lastIdentityKey = "";

    /// <summary>Returns null only when neither the state nor the identity can be read — an
    /// agent with no template yet pulled still loads, because the identity lives elsewhere.</summary>
    public AgentState? Load()
    {
        // A corrupt or missing state.json falls back to the .bak copy, which is one generation
        // behind.
        var p = TryRead<Persisted>(Path) ?? TryRead<Persisted>(BackupPath);
        var id = TryRead<Identity>(IdentityPath);
        if (p is null && id is null) return null;

        var s = new AgentState
        {
            TimezoneId = p?.TimezoneId,
            Template = p?.Template is { Count: 7 } t ? new Template(t) : null,
            LastBudget = p?.LastBudget,
            Ledger = p?.Ledger,
            LastTrusted = p?.LastTrusted,
            SeenBonusIds = p?.SeenBonusIds ?? [],
            LockedUntil = p?.LockedUntil,
            BankMinutes = p?.BankMinutes,
            KidLinkUrl = p?.KidLinkUrl,
        };

        // The identity file is authoritative for the three enrollment fields; state.json
        // does not carry them.
        if (id is not null)
        {
            s.ServerUrl = id.ServerUrl;
            s.DeviceId = id.DeviceId;
            try
            {
                // Unprotect runs in the same try as Base64 decoding, so a malformed or foreign
                // token leaves DeviceToken null while ServerUrl and DeviceId still load.
                s.DeviceToken = id.ProtectedToken is null ? null
                    : Encoding.UTF8.GetString(protector.Unprotect(Convert.FromBase64String(id.ProtectedToken)));
            }
            catch (Exception ex) when (ex is FormatException or CryptographicException)
            {
                // An identity file copied off another machine can't be unprotected here.
                // Re-pair is the universal recovery from every device-bound state in this agent.
                s.DeviceToken = null;
            }
        }
        return s;
    }

    T? TryRead<T>(string path) where T : class
    {
        try
        {
            // A missing file is an ordinary first-run case and yields null like a corrupt one.
            if (!File.Exists(path)) return null;
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Contract.Json);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // No retry — a torn write is the .bak's job.
            return null;
        }
    }

    public void Save(AgentState s)
    {
        // CreateDirectory is a no-op when the directory exists, so every Save can call it.
        Directory.CreateDirectory(dir);
        var identityJson = JsonSerializer.Serialize(new Identity(
            s.ServerUrl,
            s.DeviceId,
            s.DeviceToken is null ? null : Convert.ToBase64String(protector.Protect(Encoding.UTF8.GetBytes(s.DeviceToken)))
        ), Contract.Json);

        // Identity is only rewritten when it actually changed (or its file is missing),
        // which in practice is once, at pair time.
        var identityKey = $"{s.ServerUrl}|{s.DeviceId}|{s.DeviceToken}";
        // The key holds the plain token while the stored JSON holds its protected form, so
        // comparing keys detects a real change even if protecting the same token yields different
        // bytes each time. The key starts empty, so the first Save in a process always writes
        // identity.
        if (_lastIdentityKey != identityKey || !File.Exists(IdentityPath))
        {
            // No backup for identity: it changes only at pairing, and a failed read there is
            // recovered by re-pairing.
            WriteDurably(IdentityPath, identityJson, keepBackup: false);
            // Set only after the write returns; if WriteDurably throws, the next Save retries the
            // identity.
            _lastIdentityKey = identityKey;
        }

        var p = new Persisted(
            s.TimezoneId,
            s.Template?.Days,
            s.LastBudget,
            s.Ledger,
            s.LastTrusted,
            [.. s.SeenBonusIds.TakeLast(200)],
            s.LockedUntil,
            s.BankMinutes,
            s.KidLinkUrl
        );
        WriteDurably(Path, JsonSerializer.Serialize(p, Contract.Json), keepBackup: true);
    }

    void WriteDurably(string path, string json, bool keepBackup)
    {
        var tmp = path + ".tmp";
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None,
                                       bufferSize: 4096, FileOptions.WriteThrough))
        {
            var bytes = Encoding.UTF8.GetBytes(json);
            fs.Write(bytes);
            // WriteThrough plus flushToDisk pushes the bytes to the device before the rename, so
            // the rename never publishes an empty or partial file.
            fs.Flush(flushToDisk: true);
        }

        // Keep the previous generation as the fallback Load() reaches for, but only when it
        // is non-empty — an empty .bak protects nothing.
        if (keepBackup && File.Exists(path) && new FileInfo(path).Length > 0)
            File.Copy(path, path + ".bak", overwrite: true);

        // The rename is the commit point: readers see either the whole old file or the whole new
        // one, never a partial write.
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>Durable counter/template state. Contains NO secrets and NO device identity.</summary>
    record Persisted(string? TimezoneId, IReadOnlyList<DaySchedule>? Template, TodayBudget? LastBudget, LedgerSnapshot? Ledger, DateTimeOffset? LastTrusted, List<string> SeenBonusIds, DateTimeOffset? LockedUntil = null, int? BankMinutes = null, string? KidLinkUrl = null);

    /// <summary>Device identity, in its own file. ProtectedToken is the token as protected
    /// by the platform's ISecretProtector, Base64-encoded.</summary>
    record Identity(string? ServerUrl, string? DeviceId, string? ProtectedToken);
}

/// <summary>
/// What one sync round-trip produced. A 401 gets its own branch because it means something
/// specific: the server does not recognise our device at that endpoint. Treating that the
/// same as "transiently offline" would never prompt a re-pair.
/// </summary>
public abstract record SyncOutcome
{
    public sealed record Ok(SyncResponse Response) : SyncOutcome;
    public sealed record Unauthorized : SyncOutcome;
    public sealed record Failed(string Reason) : SyncOutcome;
}
