using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using VeldaLia.Core.Services;

namespace VeldaLia.Services;

// Event Log and log-directory bootstrap.
[SupportedOSPlatform("windows")]
public static class ServiceDiagnostics
{
    // Event Log source the admin UI name also matches, so one Filter in Event
    // Viewer > Windows Logs > Application shows the client's decisions next
    // to the service's.
    private const string EventSource = "VeldaLia";
    private const string EventLogName = "Application";
    private static bool _logDirReady;
    private static bool _eventSourceReady;

    // Create C:\ProgramData\VeldaLia\logs if absent AND let Users read it.
    // The protected logging part of ProgramData grants Users nothing, and the
    // UI process (running as the logged-in user) opens this exact file to show
    // the Logs tab. Grant only when the directory is newly created; a directory
    // left over from the root build keeps its ACLs, so existing installs get
    // them once via the admin startup repair instead.
    public static void EnsureLogDirectory()
    {
        // Set only after the directory exists, so a failed attempt is retried on the next call.
        if (_logDirReady) return;
        try
        {
            var dir = Logger.ServiceLogDirectory;
            // Checked before CreateDirectory, because afterwards the directory always exists and
            // every install would look fresh.
            var fresh = !Directory.Exists(dir);
            Directory.CreateDirectory(dir);
            if (fresh) GrantUsersRead(dir);
            _logDirReady = true;
        }
        catch (Exception)
        {
            // C:\ProgramData is always writable for SYSTEM; nothing else to do.
        }
    }

    // Read and execute, inherited by the files and folders below.
    private static void GrantUsersRead(string dir)
    {
        try
        {
            // A full System32 path keeps icacls from being resolved through PATH. The leading "*"
            // makes icacls read the account as a SID, not a localized group name.
            using var p = Process.Start(new ProcessStartInfo(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "icacls.exe"),
                $"\"{dir}\" /grant *S-1-5-32-545:(OI)(CI)RX")
            {
                CreateNoWindow = true, UseShellExecute = false,
                RedirectStandardOutput = true, RedirectStandardError = true,
            });
            // This waits at most 10 seconds and ignores the exit code. A hung icacls is left
            // running and the directory still counts as ready.
            p?.WaitForExit(10_000);
        }
        catch (Exception)
        {
        }
    }

    // Mirror a line into the Windows Event Log under the same source the
    // admin UI writes, so one Filter in Event Viewer > Windows Logs >
    // Application shows the whole story. Failures to set up the source
    // (no rights) are not fatal, the file log is authoritative.
    public static void WriteEvent(string message, EventLogEntryType type = EventLogEntryType.Information)
    {
        try
        {
            // Checked once per process. If creating the source throws, the flag stays false and
            // each later write tries again.
            if (!_eventSourceReady)
            {
                if (!EventLog.SourceExists(EventSource))
                    EventLog.CreateEventSource(new EventSourceCreationData(EventSource, EventLogName));
                _eventSourceReady = true;
            }
            // Scrubbed before it leaves the file log, because the Application log is readable
            // outside the service.
            EventLog.WriteEntry(EventSource, Logger.Scrub(message), type);
        }
        catch (Exception)
        {
        }
    }

    // Same line to the service log, the session history and the Event Log.
    public static void KillSwitchEvent(string message, bool warning = false)
    {
        // The shared "KS " prefix lets all three sinks be filtered for kill switch lines alike.
        var line = "KS " + message;
        if (warning) Logger.Warn(line); else Logger.Info(line);
        KillSwitchHistory.Add(line);
        WriteEvent(line, warning ? EventLogEntryType.Warning : EventLogEntryType.Information);
    }
}
