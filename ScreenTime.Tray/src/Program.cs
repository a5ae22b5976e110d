using System;
using System.Threading;
using System.Windows.Forms;

namespace ScreenTime.Tray;

/// <summary>Per-user tray process. --session pins the session id used in the pipe name.</summary>
internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // The Local\ prefix scopes the mutex to the current session, so each signed-in user can
        // still run one tray of their own.
        using var mutex = new Mutex(true, @"Local\ScreenTime.Tray", out var created);
        if (!created) { return; } // another instance is already running

        // Used unless a valid integer follows --session; a missing or unparsable value leaves this
        // default in place.
        var session = System.Diagnostics.Process.GetCurrentProcess().SessionId; // fallback
        var argIdx = Array.IndexOf(args, "--session");
        if (argIdx >= 0 && argIdx + 1 < args.Length && int.TryParse(args[argIdx + 1], out var parsed))
        {
            session = parsed;
        }

        ApplicationConfiguration.Initialize();
        Application.Run(new TrayContext(session));
    }
}
