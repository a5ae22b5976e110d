using System.Text.Json;

namespace ScreenTime.Core;

/// Pairing app→service hand-off: the pairing app finishes pairing, protects the token, and
/// atomically drops the JSON; the service consumes it on its next tick.
public static class PairingHandoff
{
    public const string FileName = "pairing.json";

    private sealed record Handoff(string ServerUrl, string DeviceId, string ProtectedToken);

    /// Ensures a trailing slash so Uri.TryCreate(base, "api/...") resolves INSIDE the
    /// deployment path (…/screentime/) instead of replacing its last segment.
    public static string NormalizeUrl(string url) => url.EndsWith('/') ? url : url + "/";

    public static void Write(string dir, ISecretProtector protector, string serverUrl, string deviceId, string token)
    {
        Directory.CreateDirectory(dir);
        var h = new Handoff(NormalizeUrl(serverUrl), deviceId,
            Convert.ToBase64String(protector.Protect(System.Text.Encoding.UTF8.GetBytes(token))));
        var path = Path.Combine(dir, FileName);
        // Writes to a temp file first. The move then replaces the final file in a single step.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(h, Contract.Json));
        File.Move(path + ".tmp", path, overwrite: true);   // the service never sees a partial file
    }

    public static bool TryConsume(string dir, ISecretProtector protector, AgentState state)
    {
        var path = Path.Combine(dir, FileName);
        // With no file present, nothing is deleted and state is left untouched.
        if (!File.Exists(path)) return false;
        try
        {
            var h = JsonSerializer.Deserialize<Handoff>(File.ReadAllText(path), Contract.Json);
            if (h is null) return false;
            // The token is unprotected before any state field is set. A decrypt or Base64 failure
            // therefore leaves the state unchanged.
            state.DeviceToken = System.Text.Encoding.UTF8.GetString(protector.Unprotect(Convert.FromBase64String(h.ProtectedToken)));
            state.DeviceId = h.DeviceId;
            state.ServerUrl = NormalizeUrl(h.ServerUrl);   // re-normalise: slash-less legacy files still work
            return true;
        }
        catch (Exception e) when (e is JsonException or FormatException
            or System.Security.Cryptography.CryptographicException or IOException)
        {
            // IOException: another consumer may hold the file — treat as not consumed.
            return false;
        }
        finally
        {
            // Best-effort cleanup: a protected token must never be left lying around.
            try { File.Delete(path); } catch (IOException) { }
        }
    }
}
