using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;

namespace VeldaLia.Services;

/// <summary>
/// Brings the WireGuard tunnel up and down through WireGuard for Windows: the wg-quick config
/// goes into the tunnel's config folder, and wireguard.exe installs (and starts) or removes the
/// tunnel service WireGuardTunnel$VeldaLia for it. The tools are found on PATH.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class TunnelProvider
{
    /// <summary>The tunnel's name: the config file's, the adapter alias and the tunnel service's suffix.</summary>
    public const string TunnelName = "VeldaLia";

    /// <summary>Holds VeldaLia.conf; the tunnel service keeps its ring log log.bin beside it.</summary>
    public static string ConfigDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VeldaLia", "tunnel");

    public static string ConfigPath => Path.Combine(ConfigDirectory, TunnelName + ".conf");

    public async Task StartAsync(string wgConfig, CancellationToken ct)
    {
        Directory.CreateDirectory(ConfigDirectory);
        await File.WriteAllTextAsync(ConfigPath, wgConfig, ct).ConfigureAwait(false);
        // An install once begun runs to its end: a tunnel service killed half-installed could come up
        // after its removal. A cancel is seen once it is in place, for the caller to remove it.
        await RunAsync("wireguard.exe", CancellationToken.None, "/installtunnelservice", ConfigPath).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
    }

    public Task StopAsync() => RunAsync("wireguard.exe", CancellationToken.None, "/uninstalltunnelservice", TunnelName);

    /// <summary>The first peer's latest handshake from wg's dump; null when there was none yet.</summary>
    public async Task<DateTimeOffset?> ReadLatestHandshakeAsync(CancellationToken ct)
    {
        var dump = await RunAsync("wg.exe", ct, "show", TunnelName, "dump").ConfigureAwait(false);
        // The first line is the interface; peer lines are: public-key, preshared-key, endpoint,
        // allowed-ips, latest-handshake, transfer-rx, transfer-tx, persistent-keepalive.
        var peer = dump.Split('\n', StringSplitOptions.RemoveEmptyEntries).Skip(1).FirstOrDefault()?.Trim().Split('\t');
        if (peer is not { Length: >= 8 } || !long.TryParse(peer[4], out var handshake) || handshake == 0)
            return null;
        return DateTimeOffset.FromUnixTimeSeconds(handshake);
    }

    private static async Task<string> RunAsync(string tool, CancellationToken ct, params string[] args)
    {
        var psi = new ProcessStartInfo(tool)
        {
            CreateNoWindow = true, UseShellExecute = false,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        Process? process;
        try { process = Process.Start(psi); }
        catch (Win32Exception ex) { throw new TunnelException($"{tool} could not be started ({ex.Message}); is WireGuard for Windows installed?"); }
        using var p = process ?? throw new TunnelException($"{tool} could not be started.");
        var stdout = p.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var stderr = p.StandardError.ReadToEndAsync(CancellationToken.None);
        try { await p.WaitForExitAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException)
        {
            try { p.Kill(); } catch (InvalidOperationException) { }
            throw;
        }
        if (p.ExitCode != 0)
            throw new TunnelException($"{tool} {args[0]} failed ({p.ExitCode}): {(await stderr.ConfigureAwait(false)).Trim()}");
        return await stdout.ConfigureAwait(false);
    }
}
