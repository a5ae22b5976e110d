using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ScreenTime.Core;

namespace ScreenTime.Tray;

/// <summary>Tray icon + pipe client. The menu shows the agent's status; balloons show the status on left-click, warnings and bonus time.</summary>
internal sealed class TrayContext : ApplicationContext
{
    private const string ChoresUnavailable = "Chores on my phone (not available yet)";
    private const string ChoresAvailable = "Chores on my phone…";

    private readonly int _sessionId;
    private readonly NotifyIcon _icon;
    private readonly ToolStripMenuItem _statusItem;
    private readonly ToolStripMenuItem _choresItem;
    private readonly SynchronizationContext _ui;
    private readonly CancellationTokenSource _cts = new();

    // Touched from: UI thread (pipe loop posts completions back) and pipe loop (writes after connect).
    // All blocked/QR mutations go through _ui.Post; _writer is assigned on the pipe thread and read on the UI
    // thread only after a message arrived, which requires the write-side to have happened first.
    private StreamWriter? _writer;
    private BlockedForm? _blocked;
    private QrForm? _qr;
    private string? _kidLinkUrl;

    public TrayContext(int sessionId)
    {
        _sessionId = sessionId;
        _ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();

        _statusItem = new ToolStripMenuItem("Connecting…") { Enabled = false };
        var menu = new ContextMenuStrip();
        menu.Items.Add(_statusItem);

        _choresItem = new ToolStripMenuItem(ChoresUnavailable) { Enabled = false };
        _choresItem.Click += (_, _) => ShowQr();
        menu.Items.Add(_choresItem);

        _icon = new NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Information,
            Text = "Screen time",
            Visible = true,
            ContextMenuStrip = menu
        };
        // Left-click pops the status as a bubble; right-click gets the menu.
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                _icon.ShowBalloonTip(3000, "Screen time", _statusItem.Text ?? "", ToolTipIcon.None);
            }
        };

        // The loop runs on a pool thread, and every UI change it triggers goes back through _ui.
        _ = Task.Run(() => PipeLoopAsync(_cts.Token));
    }

    /// <summary>(Re)connect loop. The agent may not be listening yet or may restart, so failed connections are retried every two seconds.</summary>
    private async Task PipeLoopAsync(CancellationToken ct)
    {
        var pipeName = $"ScreenTime.Tray.{_sessionId}";
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                // The 2000 ms timeout and the 2000 ms delay below set the retry pace while the
                // agent is absent.
                await pipe.ConnectAsync(2000, ct);
                using var reader = new StreamReader(pipe, Encoding.UTF8);
                // Without a BOM, the first line the agent reads starts with no stray bytes;
                // AutoFlush sends each ack at once.
                _writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
                while (!ct.IsCancellationRequested)
                {
                    var line = await reader.ReadLineAsync(ct);
                    // A null line means the agent closed the pipe; the loop falls through to the
                    // delay and reconnects.
                    if (line is null) { break; }
                    if (TrayMessage.FromLine(line) is { } msg)
                    {
                        // Unparsable lines are dropped; only parsed messages are posted to the UI
                        // thread.
                        _ui.Post(_ => Handle(msg), null);
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException or OperationCanceledException)
            {
                // retry below
            }
            finally
            {
                // Cleared on every exit so Ack stops writing to a pipe that has been disposed.
                _writer = null;
            }

            // The delay ends early when the context is disposed, so shutdown does not wait two
            // seconds.
            try { await Task.Delay(2000, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    private void Handle(TrayMessage m)
    {
        switch (m.Type)
        {
            case "state":
                var text = TrayText.Status(m);
                _statusItem.Text = text;
                // NotifyIcon.Text rejects strings longer than 127 characters, so the text is cut
                // to fit.
                _icon.Text = text.Length > 127 ? text[..127] : text;
                var link = m.KidLinkUrl;
                // An empty or missing link leaves the current link and menu state as they are, so
                // it never turns chores off again.
                if (!string.IsNullOrEmpty(link))
                {
                    if (_kidLinkUrl != link)
                    {
                        // Link changed: never keep showing a QR for the old one.
                        if (_qr is { IsDisposed: false }) { _qr.Close(); }
                    }
                    _kidLinkUrl = link;
                    _choresItem.Text = ChoresAvailable;
                    _choresItem.Enabled = true;
                }
                // Null counts as not blocked, so any state without an explicit true closes the
                // card.
                if (m.Blocked != true)
                {
                    CloseBlocked();
                }
                break;
            // A warning without minutes, or a blocked message without an id, matches no case and
            // is ignored.
            case "warning" when m.Minutes is { } min:
                _icon.ShowBalloonTip(10000, TrayText.Warning(min), "Save your work. The PC will sign you out when time is up.", ToolTipIcon.Warning);
                break;
            case "bonus":
                _icon.ShowBalloonTip(8000, "Bonus time", TrayText.Bonus(m), ToolTipIcon.Info);
                CloseBlocked();
                break;
            case "blocked" when m.BlockId is { } blockId:
                ShowBlocked(m.Message ?? TrayMessage.NoTimeLeft);
                // The ack goes out after the card is shown, so the agent hears only about a block
                // that is on screen.
                Ack(blockId);
                break;
        }
    }

    private void ShowBlocked(string message)
    {
        // A repeated blocked message updates the open card instead of stacking a second one.
        if (_blocked is { IsDisposed: false })
        {
            _blocked.SetMessage(message);
            return;
        }
        _blocked = new BlockedForm(message);
        _blocked.Show();
        _blocked.Activate();
    }

    private void ShowQr()
    {
        if (_kidLinkUrl is null) { return; }
        // A QR form already open is brought forward instead of being opened a second time.
        if (_qr is { IsDisposed: false }) { _qr.Activate(); return; }
        _qr = QrForm.TryCreate(_kidLinkUrl);
        if (_qr == null)
        {
            // No image: back off to the unavailable state.
            _choresItem.Text = ChoresUnavailable;
            _choresItem.Enabled = false;
            return;
        }
        _qr.Show();
        _qr.Activate();
    }

    private void CloseBlocked()
    {
        if (_blocked is { IsDisposed: false }) { _blocked.ForceClose(); }
        // Cleared even when the form is already disposed, so the next block builds a fresh card.
        _blocked = null;
    }

    private void Ack(string blockId)
    {
        // The field is copied once, since the pipe thread can set it to null at any moment.
        var w = _writer;
        if (w == null) { return; } // not connected
        try { w.WriteLine(TrayMessage.Ack(blockId).ToLine()); }
        catch (IOException) { /* agent went away */ }
        catch (ObjectDisposedException) { /* the pipe closed before the pipe thread cleared the field */ }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Cancelled first so the pipe loop stops before the icon and forms are torn down.
            _cts.Cancel();
            _icon.Visible = false;
            _icon.Dispose();
            _blocked?.Dispose();
            _qr?.Dispose();
        }
        base.Dispose(disposing);
    }
}
