/*
 * Writes each message to the console when asked and to the Windows Application event log under one
 * source, which it registers on first use. Info, Warn and Error go to both outputs; Debug goes to
 * the console only. Failures to register or write are swallowed, so logging never throws.
 */
using System.Diagnostics;
using System.Runtime.Versioning;

namespace ScreenTime.Service;

[SupportedOSPlatform("windows")]
internal sealed class Log
{
    public const string Source = "ScreenTime";
    private readonly bool _console;
    private readonly bool _eventLog;

    public Log(bool console)
    {
        _console = console;
        try
        {
            if (!EventLog.SourceExists(Source))
                EventLog.CreateEventSource(Source, "Application");
            // _eventLog is set only when both the source check and the registration succeed. A
            // process without admin rights ends up logging to the console only.
            _eventLog = true;
        }
        catch (Exception) { _eventLog = false; } // no rights to register the source → console only
    }

    public void Info(string m) => Write(m, EventLogEntryType.Information);
    public void Warn(string m) => Write(m, EventLogEntryType.Warning);
    public void Error(string m) => Write(m, EventLogEntryType.Error);
    /// <summary>
    /// With console off, debug messages are discarded.
    /// </summary>
    public void Debug(string m) { if (_console) Console.WriteLine("[debug] " + m); }

    private void Write(string m, EventLogEntryType type)
    {
        if (_console) Console.WriteLine($"[{type}] {m}");
        if (!_eventLog) return;
        try { EventLog.WriteEntry(Source, m, type); }
        catch (Exception) { /* logging must never take the agent down */ }
    }
}
