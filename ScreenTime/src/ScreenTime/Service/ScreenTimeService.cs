/*
 * Runs the agent as a Windows service. OnStart secures the data directory, loads saved state, and
 * builds an AgentLoop from the platform, a clock seeded with the last trusted time, the store and
 * a sync adapter. A one-second timer picks up any dropped pairing file and ticks the loop, while a
 * separate task asks the loop to sync once a second. Session and power notifications request
 * syncs, forget logged-off sessions and save on suspend. OnStop cancels and briefly waits for the
 * sync task, saves, then closes the tray pipes.
 */
using System.Runtime.Versioning;
using System.ServiceProcess;
using ScreenTime.Core;
using ScreenTime.Shared;

namespace ScreenTime.Service;

/// <summary>
/// The privileged agent: owns the usage ledger, talks to the backend, and is the only component
/// allowed to log a session off. Runs as LocalSystem so the child cannot stop it.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class ScreenTimeService : ServiceBase
{
    public const string Name = "ScreenTime";

    private readonly Log _log;
    private readonly TrayPipeServer _pipes;
    private readonly WindowsPlatform _platform;
    private readonly DpapiProtector _protector = new();
    private readonly CancellationTokenSource _cts = new();

    private StateStore _store = null!;
    /// <summary>
    /// Assigned in OnStart; session and power events may arrive before that, hence the ?. in those
    /// handlers.
    /// </summary>
    private AgentLoop _loop = null!;
    private System.Net.Http.HttpClient _http = null!;
    private Task? _syncTask;
    private System.Threading.Timer? _timer;

    public ScreenTimeService(bool console)
    {
        ServiceName = Name;
        // These flags make the service control manager deliver session, power, stop and shutdown
        // notifications.
        CanHandleSessionChangeEvent = true;
        CanHandlePowerEvent = true;
        CanStop = true;
        CanShutdown = true;

        _log = new Log(console);
        _pipes = new TrayPipeServer(_log);
        _platform = new WindowsPlatform(_log, _pipes);
    }

    /// <summary>Used by --console for interactive debugging.</summary>
    public void StartInteractive() => OnStart(Array.Empty<string>());
    public void StopInteractive() => OnStop();

    protected override void OnStart(string[] args)
    {
        AgentPaths.EnsureSecureDataDir();
        _store = new StateStore(AgentPaths.DataDir, _protector);
        // A null from Load falls back to a new AgentState, so the log line below reports the
        // device as unpaired.
        var loaded = _store.Load() ?? new AgentState();

        // One HttpClient serves every SyncClient that LazySync builds; each request is limited to
        // 20 s.
        _http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        _loop = new AgentLoop(
            _platform,
            new TrustedClock(new StopwatchTicks(), new SystemWallClock(), loaded.LastTrusted),
            _store,
            new LazySync(this),
            loaded);

        _log.Info($"ScreenTime service started (paired: {loaded.DeviceToken != null}).");

        _timer = new System.Threading.Timer(_ => SafeTick(), null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
        // Sync runs on its own task, so a slow network call never delays the per-second tick.
        _syncTask = Task.Run(() => SyncLoopAsync(_cts.Token));
    }

    private void SafeTick()
    {
        // The catch keeps any exception from leaving the Timer callback, where it would end the
        // process.
        try
        {
            var loop = _loop;
            // Named pipes would be cleaner, but a file drop works identically under elevation
            // boundaries and keeps the service independent of the tray being alive.
            var pairingFile = Path.Combine(AgentPaths.DataDir, PairingHandoff.FileName);
            // File.Exists is a cheap check made every second; the success message is logged only
            // when ApplyPairing returns true.
            if (File.Exists(pairingFile) && loop.ApplyPairing(s => PairingHandoff.TryConsume(AgentPaths.DataDir, _protector, s)))
                _log.Info("New pairing picked up.");
            loop.Tick();
        }
        catch (Exception ex) { _log.Error($"Tick failed: {ex}"); }
    }

    private async Task SyncLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Cancellation ends the loop; any other failure is logged and retried a second later.
            try { await _loop.SyncIfDueAsync(ct); }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { _log.Error("Sync failed: " + ex.Message); }
            try { await Task.Delay(TimeSpan.FromSeconds(1), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    protected override void OnSessionChange(SessionChangeDescription change)
    {
        // Logon, connect and unlock trigger an early sync; logoff drops per-session platform
        // state; other reasons are ignored.
        switch (change.Reason)
        {
            case SessionChangeReason.SessionLogon:
            case SessionChangeReason.ConsoleConnect:
            case SessionChangeReason.SessionUnlock:
            case SessionChangeReason.RemoteConnect:
                _loop?.RequestSync();
                break;
            case SessionChangeReason.SessionLogoff:
                _platform.ForgetSession(change.SessionId);
                break;
        }
    }

    protected override bool OnPowerEvent(PowerBroadcastStatus status)
    {
        switch (status)
        {
            case PowerBroadcastStatus.Suspend:
                _platform.SetSuspended(true);
                // Saved before sleep so usage counted so far survives if the machine never
                // resumes.
                _loop?.Save();
                break;
            case PowerBroadcastStatus.ResumeAutomatic:
            case PowerBroadcastStatus.ResumeSuspend:
                _platform.SetSuspended(false);
                _loop?.RequestSync();
                break;
        }
        return true;
    }

    /// <summary>
    /// Shutdown takes the same path as Stop, so state is saved at power-off.
    /// </summary>
    protected override void OnShutdown() => OnStop();

    protected override void OnStop()
    {
        // Cancel first so the sync task can exit, then stop the timer and wait up to 3 s before
        // saving the loop's state.
        _cts.Cancel();
        _timer?.Dispose();
        try { _syncTask?.Wait(TimeSpan.FromSeconds(3)); } catch (AggregateException) { }
        _loop?.Save();
        _pipes.Dispose();
        _log.Info("ScreenTime service stopped.");
    }

    /// <summary>URL can change after pairing, so resolve it per request instead of per sync call.</summary>
    private sealed class LazySync : ISyncApi
    {
        private readonly ScreenTimeService _owner;
        public LazySync(ScreenTimeService svc) { _owner = svc; }

        /// <summary>
        /// Before the loop exists, or when no ServerUrl is set, the default endpoint is used. A new
        /// SyncClient is built only when the URL string changes.
        /// </summary>
        public Task<SyncOutcome> SyncAsync(string token, SyncRequest req, CancellationToken ct)
        {
            var url = _owner._loop?.State.ServerUrl ?? AgentPaths.DefaultServerUrl;
            if (_owner._client == null || _owner._clientUrl != url)
            {
                _owner._client = new SyncClient(_owner._http, new Uri(PairingHandoff.NormalizeUrl(url)));
                _owner._clientUrl = url;
            }
            return _owner._client.SyncAsync(token, req, ct);
        }
    }

    /// <summary>
    /// Cache for LazySync: the raw, unnormalized URL and the client built from it.
    /// </summary>
    private string? _clientUrl;
    private SyncClient? _client;
}
