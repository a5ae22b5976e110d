using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using ScreenTime.Core;

namespace ScreenTime.Service;

/// <summary>
/// Service side of the locked-screen UI channel. The tray process runs in the child's session, so
/// the service must create a server for that session, push warnings/lock screens down it, and
/// expose whether the child acknowledged them.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class TrayPipeServer : IDisposable
{
    private readonly Log _log;
    private readonly ConcurrentDictionary<int, Channel> _channels = new();

    public TrayPipeServer(Log log) => _log = log;

    public static string PipeName(int sessionId) => $@"ScreenTime.Tray.{sessionId}";

    /// <summary>How long one message may wait for a tray that has stopped reading.</summary>
    private static readonly TimeSpan WriteTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// TryAdd is atomic, so repeated calls for the same session start only one listener; the extra
    /// Channel is thrown away.
    /// </summary>
    public void EnsureListening(int sessionId)
    {
        var ch = new Channel();
        if (_channels.TryAdd(sessionId, ch))
            _ = Task.Run(() => RunAsync(sessionId, ch));
    }

    /// <summary>
    /// Messages to sessions with no connected tray are dropped, and nothing is queued for later. A
    /// write failure clears Writer until the tray reconnects; a write that outlasts WriteTimeout is
    /// cancelled and the pipe closed, so the lock is released and the tray reconnects.
    /// </summary>
    public void Send(int sessionId, TrayMessage m)
    {
        if (!_channels.TryGetValue(sessionId, out var ch)) return;
        lock (ch.WriteLock)
        {
            if (ch.Writer == null) return;
            using var timeout = new CancellationTokenSource(WriteTimeout);
            // The writer flushes itself (AutoFlush), so the write's cancellation covers the flush.
            try { ch.Writer.WriteLineAsync(m.ToLine().AsMemory(), timeout.Token).GetAwaiter().GetResult(); }
            catch (OperationCanceledException) { ch.Writer.BaseStream.Dispose(); ch.Writer = null; }
            catch (IOException) { ch.Writer = null; }
            catch (ObjectDisposedException) { ch.Writer = null; }
        }
    }

    /// <summary>
    /// Acks are never cleared and stay until the channel is closed, so each block should use a
    /// fresh blockId.
    /// </summary>
    public bool HasAck(int sessionId, string blockId) =>
        _channels.TryGetValue(sessionId, out var ch) && ch.Acks.ContainsKey(blockId);

    public void Close(int sessionId)
    {
        // Cancelling the channel ends its listener; the ConcurrentDictionary ensures only one
        // caller gets to cancel it.
        if (_channels.TryRemove(sessionId, out var ch)) ch.Cts.Cancel();
    }

    private async Task RunAsync(int sessionId, Channel ch)
    {
        while (!ch.Cts.IsCancellationRequested)
        {
            try
            {
                // One pipe per session → the tray of that session is the only possible client.
                // Only SYSTEM and this user's SID get access.
                var security = PipeSecurityFor(sessionId)
                    ?? throw new IOException($"No user token for session {sessionId} yet");
                using var server = NamedPipeServerStreamAcl.Create(
                    PipeName(sessionId), PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
                await server.WaitForConnectionAsync(ch.Cts.Token);

                var writer = new StreamWriter(server) { AutoFlush = true };
                var reader = new StreamReader(server);
                // Writer is published under the same lock Send uses, so Send never sees a half-set
                // value.
                lock (ch.WriteLock) ch.Writer = writer;

                while (!ch.Cts.IsCancellationRequested && server.IsConnected)
                {
                    var line = await reader.ReadLineAsync(ch.Cts.Token);
                    if (line == null) break;
                    if (TrayMessage.FromLine(line) is { } m && m.Type == "ack" && m.BlockId != null)
                        ch.Acks[m.BlockId] = 1;
                }
            }
            // Only the channel's own cancel ends the listener; a read cut off by Send closing the
            // pipe goes on to a new pipe.
            catch (OperationCanceledException) when (ch.Cts.IsCancellationRequested) { return; }
            catch (IOException) { }
            catch (Exception ex) { _log.Error($"Tray pipe (session {sessionId}): {ex.Message}"); }

            // After a disconnect, wait 3 seconds before recreating the pipe so a tray that is
            // crashing repeatedly does not cause a tight loop.
            lock (ch.WriteLock) ch.Writer = null;
            try { await Task.Delay(3000, ch.Cts.Token); } catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>SYSTEM + the session's own user, nobody else.</summary>
    private static PipeSecurity? PipeSecurityFor(int sessionId)
    {
        // If the user token is unavailable this returns null, and no pipe is created until a later
        // try finds it.
        if (!Native.WTSQueryUserToken(sessionId, out var tok)) return null;
        try
        {
            using var identity = new WindowsIdentity(tok);
            var sid = identity.User;
            if (sid == null) return null;

            var security = new PipeSecurity();
            security.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                PipeAccessRights.FullControl, AccessControlType.Allow));
            // The user gets ReadWrite but not FullControl, so the child cannot change the pipe's
            // ACL.
            security.AddAccessRule(new PipeAccessRule(
                sid, PipeAccessRights.ReadWrite, AccessControlType.Allow));
            return security;
        }
        finally { Native.CloseHandle(tok); }
    }

    public void Dispose()
    {
        foreach (var key in _channels.Keys.ToList()) Close(key);
    }

    private sealed class Channel
    {
        public StreamWriter? Writer;
        public readonly CancellationTokenSource Cts = new();
        public readonly ConcurrentDictionary<string, byte> Acks = new();
        public readonly object WriteLock = new();
    }
}
