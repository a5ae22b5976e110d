using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ScreenTime.Core;

namespace ScreenTime.Tray;

/// <summary>Shows the kid's tasks link as a QR so they can scan it with a phone.</summary>
internal sealed class QrForm : Form
{
    private readonly Bitmap _qr;

    public string Url { get; }

    /// <summary>Null when the QR image can't be produced: the caller then falls back to the unavailable menu state.</summary>
    public static QrForm? TryCreate(string url)
    {
        var png = QrImage.TryCreatePng(url);
        // A null PNG yields no form at all, so the caller never gets a form without an image.
        return png == null ? null : new QrForm(url, png);
    }

    private QrForm(string url, byte[] png)
    {
        Url = url;
        // Load-then-clone: the clone does not depend on the stream staying open.
        using (var ms = new MemoryStream(png))
        using (var loaded = new Bitmap(ms))
        {
            // The copy is drawn before the stream is disposed, so _qr stays usable afterwards; a
            // Bitmap built from a stream needs that stream to stay open.
            _qr = new Bitmap(loaded);
        }

        Text = "Chores on my phone";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(360, 420);

        var pic = new PictureBox
        {
            Image = _qr,
            SizeMode = PictureBoxSizeMode.Zoom,
            Location = new Point(20, 20),
            Size = new Size(320, 320)
        };
        var label = new Label
        {
            Text = "Scan with your phone camera",
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font(Font.FontFamily, 12),
            Location = new Point(20, 350),
            Size = new Size(320, 50)
        };
        Controls.Add(pic);
        Controls.Add(label);
    }

    protected override void Dispose(bool disposing)
    {
        // The form owns _qr; the PictureBox only borrows it, so it is disposed here once.
        if (disposing) { _qr.Dispose(); }
        base.Dispose(disposing);
    }
}
