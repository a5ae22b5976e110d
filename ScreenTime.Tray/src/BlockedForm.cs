using System.Windows.Forms;

namespace ScreenTime.Tray;

/// <summary>Full-screen "time is up" card. It sits on top of everything, swallows Alt+F4 and ignores user close attempts until <see cref="ForceClose"/> is called.</summary>
internal sealed class BlockedForm : Form
{
    private readonly Label _message;
    private readonly Label _sub;
    private bool _allowClose;

    public BlockedForm(string message)
    {
        // A borderless, maximized, topmost window covers the whole desktop, and keeping it out of
        // the taskbar leaves no button to switch away through.
        FormBorderStyle = FormBorderStyle.None;
        WindowState = FormWindowState.Maximized;
        TopMost = true;
        ShowInTaskbar = false;
        BackColor = System.Drawing.Color.FromArgb(24, 24, 27);
        ForeColor = System.Drawing.Color.White;
        // KeyPreview routes keystrokes to OnKeyDown even when a child label has focus, which the
        // Alt+F4 check below depends on.
        KeyPreview = true;

        _message = new Label
        {
            Text = message,
            Dock = DockStyle.Fill,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            Font = new System.Drawing.Font("Segoe UI", 32, System.Drawing.FontStyle.Bold)
        };
        _sub = new Label
        {
            Text = "You'll be signed out in a few seconds.",
            Dock = DockStyle.Bottom,
            Height = 120,
            TextAlign = System.Drawing.ContentAlignment.TopCenter,
            Font = new System.Drawing.Font("Segoe UI", 16),
            ForeColor = System.Drawing.Color.FromArgb(161, 161, 170)
        };
        // Fill is added before Bottom, so the docking pass lays out the bottom label first and the
        // message fills the space that remains.
        Controls.Add(_message);
        Controls.Add(_sub);
    }

    public void SetMessage(string message) => _message.Text = message;

    /// <summary>Closes the card even though user closing is blocked.</summary>
    public void ForceClose()
    {
        // Set before Close so that OnFormClosing lets this close through even when the reason is
        // UserClosing.
        _allowClose = true;
        Close();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only user-initiated closes are cancelled; closes for shutdown, logoff or task manager
        // still go through, so the card never blocks sign-out.
        if (!_allowClose && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
        }
        base.OnFormClosing(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Swallow Alt+F4 in case focus reaches us; all others (Ctrl+Alt+Del)
        // are handled by the OS and cannot be intercepted from user mode.
        if (e.Alt && e.KeyCode == Keys.F4) { e.Handled = true; }
        base.OnKeyDown(e);
    }
}
