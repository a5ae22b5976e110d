/*
 * Shows a fixed dialog where the user enters a dashboard address and an 8-character pairing code,
 * then trades the code with the server for a device id and token through SyncClient. On success it
 * secures the data directory and hands the server address and credentials to PairingHandoff.Write
 * with a DpapiProtector. Any other outcome is turned into a status message and the button is
 * enabled again. At construction it also checks the local accounts and shows a warning when no
 * enabled account sits outside the Administrators group.
 */
namespace ScreenTime.Pairing;

using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ScreenTime.Core;
using ScreenTime.Shared;

internal sealed class PairingForm : Form
{
    private readonly TextBox _url;
    private readonly TextBox _code;
    private readonly Button _pair;
    private readonly Label _status;
    private readonly Label _warning;

    public PairingForm()
    {
        _url = new TextBox { Width = 360, Text = AgentPaths.DefaultServerUrl };
        // Upper casing means letters reach PairAsync already uppercased, and MaxLength 8 matches
        // the exact-length check there.
        _code = new TextBox { Width = 200, CharacterCasing = CharacterCasing.Upper, MaxLength = 8, Font = new Font("Consolas", 16f) };
        _pair = new Button { Text = "Pair this PC", AutoSize = true };
        _status = new Label { AutoSize = true, MaximumSize = new Size(400, 0) };
        _warning = new Label { AutoSize = true, MaximumSize = new Size(400, 0), ForeColor = Color.DarkOrange };

        Text = "Screen Time — pair this PC";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(16);

        var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
        panel.Controls.Add(new Label { Text = "In the dashboard, open your kid → PC → Pair new PC, then enter the code here.", AutoSize = true, MaximumSize = new Size(400, 0) });
        panel.Controls.Add(new Label { Text = "Dashboard address", AutoSize = true, Margin = new Padding(0, 12, 0, 0) });
        panel.Controls.Add(_url);
        panel.Controls.Add(new Label { Text = "Pairing code", AutoSize = true, Margin = new Padding(0, 12, 0, 0) });
        panel.Controls.Add(_code);
        panel.Controls.Add(_pair);
        panel.Controls.Add(_status);
        panel.Controls.Add(_warning);
        Controls.Add(panel);

        AcceptButton = _pair;
        // The handler awaits PairAsync from the UI thread, so the label and button updates after
        // each await run there.
        _pair.Click += async (_, _) => await PairAsync();
        // Computed once when the form is built; a null result leaves the warning label empty.
        _warning.Text = AccountWarning() ?? "";
    }

    private async Task PairAsync()
    {
        var code = _code.Text.Trim();
        // Trimming first lets "ABCD1234 " pass as 8 characters; any other length stops here before
        // any network call.
        if (code.Length != 8) { _status.Text = "The code has 8 characters."; return; }
        // The text is normalized first, and only an absolute URI with the https scheme is
        // accepted, so an http address is rejected.
        if (!Uri.TryCreate(PairingHandoff.NormalizeUrl(_url.Text.Trim()), UriKind.Absolute, out var baseUri)
            || baseUri.Scheme != Uri.UriSchemeHttps)
        {
            _status.Text = "Enter the dashboard address, starting with https://";
            return;
        }

        // Disabling the button blocks a second concurrent attempt while the request is pending.
        _pair.Enabled = false;
        _status.Text = "Pairing…";
        try
        {
            // A fresh client per attempt, disposed when the try block ends; the 20-second timeout
            // bounds the wait.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            var version = typeof(PairingForm).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
            var outcome = await new SyncClient(http, baseUri)
                .PairAsync(code, Environment.MachineName, version, CancellationToken.None);

            switch (outcome)
            {
                case PairOutcome.Ok ok:
                    // The directory's access list is set before anything is written, so the
                    // credentials land in a folder limited to SYSTEM and Administrators.
                    AgentPaths.EnsureSecureDataDir();
                    PairingHandoff.Write(AgentPaths.DataDir, new DpapiProtector(), baseUri.ToString(), ok.DeviceId, ok.DeviceToken);
                    _status.Text = "Paired. This PC will show as online in the dashboard within 30 seconds. You can close this window.";
                    _code.Enabled = false;
                    // Returning here skips re-enabling the button, so this window cannot pair
                    // again after success.
                    return;
                case PairOutcome.Rejected r when r.Status == 404:
                    _status.Text = "That code wasn't found. Check it and try again.";
                    break;
                case PairOutcome.Rejected r when r.Status == 410:
                    _status.Text = "That code has expired or was already used. Create a new one in the dashboard.";
                    break;
                case PairOutcome.Rejected r when r.Status == 429:
                    _status.Text = "Too many attempts. Wait an hour and try again.";
                    break;
                // Guarded arms are tried in order, so this one takes any other status, e.g. 500
                // gives "Pairing failed (500).".
                case PairOutcome.Rejected r:
                    _status.Text = $"Pairing failed ({r.Status}).";
                    break;
                case PairOutcome.Failed f:
                    _status.Text = "Couldn't reach the dashboard: " + f.Reason;
                    break;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                   or InvalidOperationException or CryptographicException)
        {
            _status.Text = "Couldn't save the pairing: " + ex.Message;
        }

        // Reached after every rejection, network failure or caught exception, so the user can
        // correct the input and retry.
        _pair.Enabled = true;
    }

    /// <summary>
    /// Returns warning text when every enabled local account is a direct or nested member of the
    /// built-in Administrators group, else null. The group is found by its well-known SID, not its
    /// name. If it is not found, the SID set is empty and every account counts as a standard user.
    /// Any exception yields null, so this check never blocks pairing.
    /// </summary>
    private static string? AccountWarning()
    {
        try
        {
            using var ctx = new PrincipalContext(ContextType.Machine);
            using var adminsGroup = GroupPrincipal.FindByIdentity(
                ctx, IdentityType.Sid, new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null).Value);
            // Used as a query-by-example filter, so the searcher returns only enabled accounts.
            var users = new UserPrincipal(ctx) { Enabled = true };
            using var searcher = new PrincipalSearcher(users);
            var all = searcher.FindAll().OfType<UserPrincipal>().ToList();
            var adminSids = adminsGroup?.GetMembers(recursive: true).Select(m => m.Sid).ToHashSet()
                            ?? new HashSet<SecurityIdentifier>();
            var nonAdmins = all.Where(u => !adminSids.Contains(u.Sid)).ToList();
            // An empty account list also gives a count of 0 and so shows the warning.
            return nonAdmins.Count == 0
                ? "Warning: every account on this PC is an administrator. Make your kid's account a standard user (Settings → Accounts → Other users), or Screen Time can't limit it."
                : null;
        }
        catch
        {
            return null; // non-fatal
        }
    }
}
