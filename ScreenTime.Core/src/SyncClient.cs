using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace ScreenTime.Core;

/// <summary>
/// The agent’s contract with the server, HTTP only.
///
/// Both methods converge network failure into <see cref="SyncOutcome.Failed"/> /
/// <see cref="PairOutcome.Failed"/> rather than letting exceptions escape, because the
/// agent’s loop treats *any* throw as a bug to log and spin on, and a failed sync is not a
/// bug: it is the normal state while the machine is offline, and the loop backs off.
///
/// `CancellationToken` passes through every call so that shutdown is not held up by whichever
/// request happens to be in flight; a cancelled request rethrows instead of becoming a failure.
/// </summary>
public sealed class SyncClient : ISyncApi       // the seam the Agent session uses
{
    private readonly HttpClient _http;
    private readonly Uri _baseUrl;

    public SyncClient(HttpClient http, Uri baseUrl)
    {
        _http = http;
        _baseUrl = baseUrl;                  // must end with "/" (callers guarantee it)
    }

    /// <summary>
    /// Relative resolution drops the last segment of a base without a trailing slash, so "/x" would
    /// resolve to "/api/…" instead of "/x/api/…".
    /// </summary>
    private Uri Endpoint(string path) => new(_baseUrl, path);

    public async Task<SyncOutcome> SyncAsync(string token, SyncRequest req, CancellationToken ct)
    {
        try
        {
            using var msg = new HttpRequestMessage(HttpMethod.Post, Endpoint("api/agent/sync"))
            {
                Content = JsonContent.Create(req, mediaType: null, options: Contract.Json),
            };
            msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using var res = await _http.SendAsync(msg, ct);
            // Unauthorized gets its own outcome, separate from Failed, so the caller can tell a
            // revoked token from a transient error.
            if (res.StatusCode == HttpStatusCode.Unauthorized)
                return new SyncOutcome.Unauthorized();
            if (!res.IsSuccessStatusCode)
                return new SyncOutcome.Failed($"HTTP {(int)res.StatusCode}");

            var body = await res.Content.ReadFromJsonAsync<SyncResponse>(Contract.Json, ct);
            // A success whose body deserializes to null still counts as a failure, never Ok with
            // null.
            return body is not null ? new SyncOutcome.Ok(body) : new SyncOutcome.Failed("empty body");
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or TaskCanceledException or NotSupportedException)
        {
            // HttpClient also throws TaskCanceledException on its own timeout; only a cancel the
            // caller asked for propagates, a timeout becomes Failed.
            if (e is TaskCanceledException && ct.IsCancellationRequested) throw;
            // Failed carries the exception type name along with the message, for logging.
            return new SyncOutcome.Failed(e.GetType().Name + ": " + e.Message);
        }
    }

    public async Task<PairOutcome> PairAsync(string code, string machineName, string version, CancellationToken ct)
    {
        try
        {
            using var res = await _http.PostAsJsonAsync(
                Endpoint("api/agent/pair"), new PairRequest(code, machineName, version), Contract.Json, ct);

            // Any non-success status, including 401, is a Rejected carrying the status code, since
            // pairing has no token to revoke.
            if (!res.IsSuccessStatusCode)
            {
                string? error = null;
                try
                {
                    // The error body is read best-effort: a missing "error" property or non-JSON
                    // body leaves error null.
                    var problem = await res.Content.ReadFromJsonAsync<JsonElement>(Contract.Json, ct);
                    error = problem.GetProperty("error").GetString();
                }
                catch
                {
                    // a rejection without a readable error is still a rejection
                }
                return new PairOutcome.Rejected((int)res.StatusCode, error);
            }

            var body = await res.Content.ReadFromJsonAsync<PairResponse>(Contract.Json, ct);
            return body is not null
                ? new PairOutcome.Ok(body.DeviceId, body.DeviceToken)
                : new PairOutcome.Failed("empty body");
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or TaskCanceledException)
        {
            // A timeout becomes Failed, while a caller's cancel is rethrown, as in SyncAsync.
            if (e is TaskCanceledException && ct.IsCancellationRequested) throw;
            return new PairOutcome.Failed(e.Message);
        }
    }
}

/// <summary>Delay before the next sync attempt: 30s, doubling per consecutive failure, capped at 5 minutes.</summary>
public static class Backoff
{
    public static TimeSpan Next(int consecutiveFailures)
    {
        // Clamping the exponent keeps Pow finite for huge or negative counts; 0 failures gives
        // 30s, 2 gives 120s, 4 gives 480s, which is capped to 300s.
        var seconds = 30d * Math.Pow(2d, Math.Clamp(consecutiveFailures, 0, 10));
        return TimeSpan.FromSeconds(Math.Min(300d, seconds));
    }
}
