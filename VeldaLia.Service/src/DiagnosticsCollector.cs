using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Text;

namespace VeldaLia.Services;

/// <summary>
/// Builds the one-click diagnostic bundle that the "Export diagnostics" button
/// hands to a user when they're support-chatting about a VPN that won't connect.
/// <para>
/// Everything here runs with the SYSTEM privileges of the service host, which is
/// why it lives in the engine rather than the unelevated UI. Three consequences:
/// this file runs <b>arguments we constructed ourselves</b> (never anything
/// influenced by a caller — that would turn the export button into an
/// unprivileged-client code-execution primitive); every collected artefact passes
/// through <see cref="Logger.Scrub"/>, because a VPN client's support logs are
/// where machine identifiers leak; and the zip is written to ProgramData, which
/// the interactive user cannot silently replace.
/// </para>
/// </summary>
[SupportedOSPlatform("windows")]
public static class DiagnosticsCollector
{
    /// <summary>Where bundles land. ProgramData so a user following a support
    /// link can find it without hunting through OneDrive-redirected folders.</summary>
    public static string BundleDirectory =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Dravetra", "VeldaLia", "diagnostics");

    /// <summary>
    /// Builds the bundle and returns the zip path. The stamp names the zip, so two calls made
    /// within the same second share an output name.
    /// </summary>
    public static async Task<string> CollectAsync(DateTime stamp)
    {
        Directory.CreateDirectory(BundleDirectory);
        // Staging lives in a new folder of its own, with a random name in the temp folder that no
        // one can have made beforehand, and only the finished zip is placed in BundleDirectory.
        var staging = Directory.CreateTempSubdirectory($"dravetra-diag-{stamp:yyyyMMdd-HHmmss}-").FullName;
        try
        {
            // Sections run in a fixed order and each writes its own file. Every section except the
            // command outputs catches its own failures, so a broken one still leaves a file
            // behind.
            await WriteSummaryAsync(staging).ConfigureAwait(false);
            CopyLogs(staging);
            await WriteCommandOutputsAsync(staging).ConfigureAwait(false);
            WriteNetworkSnapshot(staging);
            WriteSystemEvents(staging);
            WriteProcessList(staging);

            // A zip with the same stamp is deleted first, because CreateFromDirectory throws when
            // the destination file already exists.
            var zip = Path.Combine(BundleDirectory, $"veldalia-diagnostics-{stamp:yyyyMMdd-HHmmss}.zip");
            if (File.Exists(zip))
            {
                File.Delete(zip);
            }
            // includeBaseDirectory false puts summary.txt and the logs folder at the root of the
            // archive, not under the staging folder's name.
            ZipFile.CreateFromDirectory(staging, zip, CompressionLevel.Optimal, includeBaseDirectory: false);
            return zip;
        }
        finally
        {
            // Cleanup runs even when a section throws. A failed delete is swallowed so that it
            // never hides the zip path or the original exception.
            try { Directory.Delete(staging, recursive: true); } catch { /* best effort */ }
        }
    }

    // ------------------------------------------------------------------
    // Sections
    // ------------------------------------------------------------------

    private static async Task WriteSummaryAsync(string staging)
    {
        var sb = new StringBuilder();
        sb.AppendLine("VeldaLia diagnostics");
        sb.AppendLine($"collected      : {DateTime.UtcNow:O}");
        sb.AppendLine($"os             : {Environment.OSVersion.VersionString} ({RuntimeInformation.OSArchitecture})");
        sb.AppendLine($"service version: {FileVersion(Path.Combine(AppContext.BaseDirectory, "VeldaLia.Service.exe"))}");
        sb.AppendLine($"ui version     : {FileVersion(UiExePath())}");
        sb.AppendLine($"service state  : {ServiceState(VeldaLiaService.Name)}");
        sb.AppendLine($"tunnel service : {ServiceState("WireGuardTunnel$" + TunnelProvider.TunnelName)}");
        string armed;
        // A failure while probing the kill switch is written into the summary as its message
        // rather than aborting the bundle.
        try { armed = KillSwitchWfp.IsArmed() ? "YES (WFP block filters present)" : "no"; }
        catch (Exception ex) { armed = "unknown (" + ex.Message + ")"; }
        sb.AppendLine($"kill switch    : {armed}");

        sb.AppendLine();
        sb.AppendLine("-- kill switch history (this service session) --");
        var history = KillSwitchHistory.Snapshot();
        if (history.Count == 0) sb.AppendLine("(no transitions recorded since the service started)");
        foreach (var line in history) sb.AppendLine(line);

        // The whole summary is scrubbed once, so the history lines and exception messages pass
        // through Logger.Scrub too.
        await File.WriteAllTextAsync(Path.Combine(staging, "summary.txt"), Logger.Scrub(sb.ToString()))
            .ConfigureAwait(false);
    }

    private static void CopyLogs(string staging)
    {
        // Service-side logs plus the UI logs of every user profile.
        var sources = new List<string>();
        sources.AddRange(SafeEnumerate(Logger.ServiceLogDirectory));

        // This path is derived as the parent of CommonApplicationData joined with Users, which
        // matches only the usual layout where ProgramData sits beside Users. Any other layout
        // falls through to the catch.
        var usersDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "..", "Users");
        try
        {
            foreach (var userDir in Directory.EnumerateDirectories(Path.GetFullPath(usersDir)))
            {
                // The folders below a profile are its user's, so a link on the way to the logs is
                // not followed: it could lead this privileged read to files the user cannot open.
                var logs = Path.Combine(userDir, "AppData", "Local", "VeldaLia", "logs");
                if (!LinkOnTheWay(userDir, logs)) sources.AddRange(SafeEnumerate(logs));
            }
        }
        catch (Exception) { /* ProgramData layout differs; service logs are enough */ }

        var dest = Path.Combine(staging, "logs");
        Directory.CreateDirectory(dest);
        foreach (var file in sources)
        {
            try
            {
                // Prefix with the owner (the user's profile folder, or "service") so two users' UI
                // logs and the service's don't collide.
                var owner = file.StartsWith(Logger.ServiceLogDirectory, StringComparison.OrdinalIgnoreCase) ? "service"
                    : Path.GetFileName(Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", "..", "..", "..")));
                var name = owner + "-" + Path.GetFileName(file);
                // Scrub as we copy rather than shipping raw logs to the host.
                File.WriteAllText(Path.Combine(dest, name), Logger.Scrub(ReadShared(file)));
            }
            catch (Exception) { /* a rotating file is skipped, not fatal */ }
        }
    }

    private static async Task WriteCommandOutputsAsync(string staging)
    {
        // FIXED binaries with FIXED, hard-coded argument lists. Nothing here can
        // be steered from outside.
        var commands = new[]
        {
            ("firewall-rules.txt", "netsh.exe", "advfirewall firewall show rule name=all dir=out"),
            ("ipconfig.txt", "ipconfig.exe", "/all"),
            ("routes.txt", "route.exe", "print"),
            ("services.txt", "sc.exe", "query " + VeldaLiaService.Name)
        };
        foreach (var (file, exe, args) in commands)
        {
            // Binaries are resolved against System32 rather than PATH. An exception from the file
            // write is not caught here and ends the whole collection.
            var output = await RunAsync(Path.Combine(System32, exe), args).ConfigureAwait(false);
            await File.WriteAllTextAsync(Path.Combine(staging, file), Logger.Scrub(output)).ConfigureAwait(false);
        }
    }

    private static void WriteNetworkSnapshot(string staging)
    {
        var sb = new StringBuilder();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                sb.AppendLine($"{nic.Name} [{nic.NetworkInterfaceType}] {nic.OperationalStatus}");
                var props = nic.GetIPProperties();
                foreach (var addr in props.UnicastAddresses)
                    sb.AppendLine($"    addr {addr.Address} mask {addr.IPv4Mask}");
                foreach (var dns in props.DnsAddresses)
                    sb.AppendLine($"    dns  {dns}");
                foreach (var gw in props.GatewayAddresses)
                    sb.AppendLine($"    gw   {gw.Address}");
            }
        }
        catch (Exception ex) { sb.AppendLine($"enumeration failed: {ex.Message}"); }

        // The on-link subnets the kill switch would permit under Allow LAN Access —
        // exactly the figure a user is asking about when LAN access "isn't working".
        try
        {
            sb.AppendLine();
            sb.AppendLine("-- on-link subnets the kill switch would permit with Allow LAN Access --");
            foreach (var lan in KillSwitchWfp.ResolveOnLinkSubnets(TunnelProvider.TunnelName))
                sb.AppendLine($"    {lan.Network}/{lan.PrefixLength}");
        }
        catch (Exception ex) { sb.AppendLine($"on-link enumeration failed: {ex.Message}"); }

        File.WriteAllText(Path.Combine(staging, "network.txt"), Logger.Scrub(sb.ToString()));
    }

    private static void WriteSystemEvents(string staging)
    {
        var sb = new StringBuilder();
        // Log · lookback hours · max entries. Bounded in BOTH directions so the
        // section stays readable; the Defender Operational log gets the tightest cap.
        var sources = new[] { ("Application", 24, 300), ("System", 24, 200),
                              ("Microsoft-Windows-Windows Defender/Operational", 168, 100) };
        foreach (var (log, hours, max) in sources)
        {
            sb.AppendLine($"===== {log} (last {hours}h, max {max}) =====");
            try
            {
                var query = new EventLogQuery(
                    log,
                    PathType.LogName,
                    // Severity filter happens IN the query, not after it.
                    $"*[System[TimeCreated[timediff(@SystemTime) <= {hours * 3600000L}] " +
                    "and (Level=1 or Level=2 or Level=3)]]")
                {
                    ReverseDirection = true
                };
                using var reader = new EventLogReader(query);

                var written = 0;
                // The cap is checked before each further read, so at most max records are read
                // and formatted. A skipped record still counts toward the cap.
                for (var rec = reader.ReadEvent(); rec != null; rec = written < max ? reader.ReadEvent() : null)
                {
                    using (rec)
                    {
                        try
                        {
                            sb.AppendLine($"{rec.TimeCreated?.ToUniversalTime():u} id={rec.Id} level={SafeLevel(rec)} " +
                                          $"src={rec.ProviderName}");
                            sb.AppendLine("    " + OneLine(SafeDescription(rec)));
                        }
                        catch (Exception ex)
                        {
                            // One unparseable record must NOT discard the rest of the section.
                            sb.AppendLine($"(record skipped: {ex.Message})");
                        }
                        written++;
                    }
                }
                // A section can be empty because nothing matched, or because every record was
                // skipped. In the second case written is nonzero and the skip lines are shown
                // instead.
                if (written == 0) sb.AppendLine("(no matching entries)");
            }
            catch (Exception ex) { sb.AppendLine($"(unavailable: {ex.Message})"); }
            sb.AppendLine();
        }
        File.WriteAllText(Path.Combine(staging, "system-events.txt"), Logger.Scrub(sb.ToString()));
    }

    /// <summary>
    /// Process NAMES only — never window titles, command lines or paths. "Did an
    /// AV agent or a VPN app meddle?" is answered by names; command lines (which
    /// foolish helper tools embed secrets in) answer nothing more.
    /// </summary>
    private static void WriteProcessList(string staging)
    {
        var sb = new StringBuilder();
        try
        {
            // Group by name with a count rather than listing 180 svchost.exe lines.
            var byName = Process.GetProcesses()
                .GroupBy(p => p.ProcessName)
                .OrderBy(g => g.Key);
            foreach (var group in byName)
                sb.AppendLine($"{group.Key} x{group.Count()}");
        }
        catch (Exception ex) { sb.AppendLine($"enumeration failed: {ex.Message}"); }
        File.WriteAllText(Path.Combine(staging, "processes.txt"), Logger.Scrub(sb.ToString()));
    }

    // LevelDisplayName / FormatDescription can both throw when the registered
    // provider isn't installed on THIS machine (common on a stripped server
    // core). They get their own guards so such a record still shows up with
    // a fallback value instead of being skipped.

    private static string SafeLevel(EventRecord record)
    {
        // The display name can be null or can throw. Either way the code falls back to the numeric
        // level, then to "?".
        try { return record.LevelDisplayName ?? record.Level?.ToString() ?? "?"; }
        catch { return record.Level?.ToString() ?? "?"; }
    }

    private static string SafeDescription(EventRecord record)
    {
        // When the provider's message template is missing, FormatDescription returns null and the
        // raw property values are joined instead.
        try { return record.FormatDescription() ?? string.Join(" | ", record.Properties.Select(p => p.Value)); }
        catch { return "(description unavailable)"; }
    }

    /// <summary>Multi-line messages break the one-event-per-two-lines layout.</summary>
    private static string OneLine(string text)
    {
        var flat = text.Replace("\r", " ").Replace("\n", " ").Trim();
        // Output is capped at 400 characters plus an ellipsis, so one verbose event cannot swamp
        // the file.
        return flat.Length <= 400 ? flat : flat[..400] + " …";
    }

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------

    private static IEnumerable<string> SafeEnumerate(string dir)
    {
        try
        {
            // The files are materialised with ToList inside the try, so enumeration errors are
            // caught here instead of later in CopyLogs. The "*.log*" pattern also picks up rotated
            // files such as app.log.1; a file that is a link is left out.
            return Directory.Exists(dir)
                ? Directory.EnumerateFiles(dir, "*.log*").Where(f => !LinkOnTheWay(dir, f)).ToList()
                : Enumerable.Empty<string>();
        }
        catch (Exception) { return Enumerable.Empty<string>(); }
    }

    /// <summary>True when <paramref name="path"/> or a folder between it and <paramref name="root"/> is a link.</summary>
    private static bool LinkOnTheWay(string root, string path)
    {
        for (var p = path; p.Length > root.Length; p = Path.GetDirectoryName(p)!)
            if (Path.Exists(p) && File.GetAttributes(p).HasFlag(FileAttributes.ReparsePoint)) return true;
        return false;
    }

    /// <summary>
    /// Logger keeps these files open for write, so a plain read throws
    /// "being used by another process" for the live log. FileShare.ReadWrite is
    /// the correct answer; the truncated tail is the acceptable price.
    /// </summary>
    private static string ReadShared(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var sr = new StreamReader(fs);
        return sr.ReadToEnd();
    }

    private static string UiExePath()
    {
        // A UI executable installed beside the service wins. Otherwise the fixed Program Files
        // path is used, and FileVersion reports "missing" if it is absent.
        var beside = Path.Combine(AppContext.BaseDirectory, "VeldaLia.exe");
        if (File.Exists(beside)) return beside;
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "VeldaLia", "VeldaLia.exe");
    }

    private static readonly string System32 =
        Environment.GetFolderPath(Environment.SpecialFolder.System);

    private static string ServiceState(string name)
    {
        try
        {
            using var sc = new ServiceController(name);
            // Any failure, not only an absent service, is reported as "not installed".
            return sc.Status.ToString();
        }
        catch (Exception) { return "not installed"; }
    }

    private static string FileVersion(string path)
    {
        try
        {
            if (!File.Exists(path)) return "missing";
            var info = FileVersionInfo.GetVersionInfo(path);
            return $"{info.FileMajorPart}.{info.FileMinorPart}.{info.FileBuildPart}";
        }
        catch { return "?"; }
    }

    /// <summary>
    /// Runs a fixed binary with a fixed argument list and returns its output.
    /// </summary>
    private static async Task<string> RunAsync(string exe, string args)
    {
        try
        {
            var psi = new ProcessStartInfo(exe, args)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using var p = Process.Start(psi);
            if (p == null) return exe + ": failed to start";
            // Stdout is drained to the end before stderr is read. A child that fills the stderr
            // pipe first would block both sides; these four commands write little to stderr.
            var stdout = await p.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
            var stderr = await p.StandardError.ReadToEndAsync().ConfigureAwait(false);
            await p.WaitForExitAsync().ConfigureAwait(false);
            // Stderr is appended after stdout with no separator, and the exit code is not
            // recorded.
            return stdout + stderr;
        }
        catch (Exception ex) { return $"{exe} {args}: {ex.Message}"; }
    }
}
