/*
 * Keeps user settings in two places: a per-user registry key under LocalSettings.KeyPath and the
 * account on the server through _api. Most edits are written locally and sent to the server
 * without waiting. DNS blocking and the DNS editor instead wait for the server to accept the
 * change before changing anything locally. Async paths read _dataGeneration (and, for the public
 * IP, _networkGeneration) before awaiting and check it again afterwards, so results that arrive
 * after the data has been replaced are dropped. Help commands build diagnostics text, open the log
 * folder and run an elevated helper. The remaining members are computed display values for the
 * home, server and admin views.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using VeldaLia.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using VeldaLia.Services;

namespace VeldaLia.ViewModels;

public partial class MainViewModel
{
    // ── Settings persistence ──

    private static void PersistSplitTunnelApps(System.Collections.Generic.List<string> apps)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(LocalSettings.KeyPath);
            // MultiString stores each app path as its own entry, so paths need no separator. key?
            // skips the write when CreateSubKey returns null; any exception is only logged.
            key?.SetValue("SplitTunnelApps", apps.ToArray(), RegistryValueKind.MultiString);
        }
        catch (Exception ex) { Logger.Warn($"Could not persist split tunnel apps: {ex.Message}"); }
    }

    // Optimistic-with-rollback: on a failed save the toggle snaps back and says why.
    private async System.Threading.Tasks.Task SaveDnsBlockingAsync(bool value)
    {
        // Snapshot of the data generation. If it moves while the request is in flight, the result
        // belongs to older data and is neither copied into Account nor rolled back.
        var generation = System.Threading.Volatile.Read(ref _dataGeneration);
        // Captured before the await so a rollback can put NeedsReconnect back to what it was
        // before this save.
        var needsReconnect = NeedsReconnect;
        IsSavingDnsBlocking = true;
        DnsBlockingError = null;
        try
        {
            // The server is updated first; the registry and the account copy are written only
            // after it succeeds.
            await _api.UpdateSettingsAsync(new { dnsBlockingEnabled = value });
            PersistSetting("DnsBlockingEnabled", value);
            // The account's copy follows, so the whole-settings sends of the other toggles carry it.
            if (generation == System.Threading.Volatile.Read(ref _dataGeneration) && Account?.Settings is { } settings)
                settings.DnsBlockingEnabled = value;
        }
        catch (Exception ex)
        {
            // No rollback if the data generation changed, or if the toggle no longer shows the
            // value being saved. That happens when the user has already flipped it again, and
            // their newer choice must not be overwritten.
            if (generation != System.Threading.Volatile.Read(ref _dataGeneration) || DnsBlockingEnabled != value) return;
            Logger.Warn($"DNS blocking save failed: {ex.Message}");
            // The flag is up only while the reverting assignment runs, and the finally clears it
            // even if that assignment throws.
            _revertingDnsBlocking = true;
            try { DnsBlockingEnabled = !value; } finally { _revertingDnsBlocking = false; }
            NeedsReconnect = needsReconnect;
            DnsBlockingError = "Couldn’t save DNS blocking.";
        }
        finally
        {
            // Cleared on every path, including the early return for stale data.
            IsSavingDnsBlocking = false;
        }
    }

    // ── Trusted networks (auto-connect) ──
    // Hide the "trusted networks" block entirely when auto-connect is off, it
    // has no effect then, so showing a list of SSIDs would just confuse the
    // user.
    public bool ShowTrustedNetworksSection => AutoConnectMode != TrayAutoConnect.Off;

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void AddTrustedSSID()
    {
        // Null becomes "" and surrounding spaces are trimmed, so "  Home " is stored as "Home".
        // Blank input does nothing.
        var name = (NewTrustedSSID ?? "").Trim();
        if (string.IsNullOrEmpty(name)) return;
        // A duplicate only clears the input box and is neither added nor saved again.
        if (TrustedSSIDs.Contains(name)) { NewTrustedSSID = ""; return; }

        TrustedSSIDs.Add(name);
        NewTrustedSSID = "";
        PersistTrustedSSIDs();
        // The local registry is written first. The server update is not awaited, so the command
        // returns at once and its outcome is not checked here.
        _ = UpdateSetting(new { trustedSsids = TrustedSSIDs.ToList() });
        // Editing the SSID list does NOT need a reconnect, it only affects
        // the auto-connect monitor's future decisions.
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void RemoveTrustedSSID(string? ssid)
    {
        if (string.IsNullOrEmpty(ssid)) return;
        // Remove returns false when the SSID is absent, and then nothing is persisted or sent.
        if (!TrustedSSIDs.Remove(ssid)) return;
        PersistTrustedSSIDs();
        _ = UpdateSetting(new { trustedSsids = TrustedSSIDs.ToList() });
        // No NeedsReconnect, see AddTrustedSSID above.
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void AddCurrentSSIDToTrusted()
    {
        var current = Services.WiFiService.GetCurrentSsid();
        if (string.IsNullOrEmpty(current))
        {
            // With no current Wi-Fi name, the user gets an error and the list stays unchanged.
            Error = "Not connected to a Wi-Fi network.";
            return;
        }
        // An SSID that is already trusted is skipped silently, without an error.
        if (TrustedSSIDs.Contains(current)) return;
        TrustedSSIDs.Add(current);
        PersistTrustedSSIDs();
        _ = UpdateSetting(new { trustedSsids = TrustedSSIDs.ToList() });
        // No NeedsReconnect, see AddTrustedSSID above.
    }

    private void PersistTrustedSSIDs()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(LocalSettings.KeyPath);
            // The whole list is stored as one newline-joined string value. Errors are swallowed,
            // so the in-memory list stays the one in use.
            key?.SetValue("TrustedSSIDs", string.Join("\n", TrustedSSIDs), Microsoft.Win32.RegistryValueKind.String);
        }
        catch { }
    }

    // ── Help & Support ──

    public string AppVersion =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void CopyAppDetails()
    {
        try
        {
            // AppVersion has three parts, such as "2.3.1", or "1.0.0" when the assembly has no
            // version. Clipboard failures are swallowed, leaving AppDetailsCopied unchanged.
            var details = $"VeldaLia {AppVersion}, Windows {Environment.OSVersion.Version}";
            System.Windows.Clipboard.SetText(details);
            AppDetailsCopied = true;
        }
        catch { }
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void CopyDiagnostics()
    {
        try
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("=== VeldaLia Diagnostics ===");
            sb.AppendLine($"AppVersion: {AppVersion}");
            sb.AppendLine($"OS: {Environment.OSVersion.VersionString}");
            sb.AppendLine($"CLR: {Environment.Version}");
            sb.AppendLine($"Machine: {Environment.MachineName}");
            sb.AppendLine($"UTC: {DateTime.UtcNow:o}");
            sb.AppendLine();
            sb.AppendLine("--- VPN State ---");
            sb.AppendLine($"Status: {VpnStatus}");
            sb.AppendLine($"SelectedServer: {SelectedServer?.City} ({SelectedServer?.Location}) [id={SelectedServer?.Id}]");
            sb.AppendLine($"MultiHop: {MultiHopEnabled} (connected={IsMultiHopConnected})");
            if (MultiHopInfo != null) sb.AppendLine($"  Circuit: {MultiHopCircuitDisplay}");
            sb.AppendLine($"PqEnabled: {PqEnabled}, PqActive: {PqActive}");
            sb.AppendLine($"KillSwitchEnabled: {KillSwitchEnabled}, KillSwitchActive: {KillSwitchActive}");
            sb.AppendLine($"TrafficPadding: {TrafficPaddingEnabled}");
            sb.AppendLine($"Stealth (obfuscation): {ObfuscationEnabled}");
            sb.AppendLine($"DnsBlocking: {DnsBlockingEnabled}");
            sb.AppendLine($"CustomDns: {(string.IsNullOrEmpty(CustomDnsServer) ? "default" : CustomDnsServer)}");
            sb.AppendLine($"SplitTunnel: {SplitTunnelEnabled} mode={SplitTunnelMode} routes={SplitTunnelRoutes.Count} " +
                          $"apps={SplitTunnelApps.Count} driver={SplitTunnelAppsAvailable} err={SplitTunnelAppsError ?? "none"}");
            sb.AppendLine($"WireGuardInstalled: {VeldaLia.Services.WireGuardDetect.IsInstalled}");
            sb.AppendLine($"LastError: {Error ?? "(none)"}");
            sb.AppendLine();
            sb.AppendLine("--- Recent log lines ---");
            // The log read has its own try, so a failure is written into the report and the rest
            // is still copied.
            try
            {
                if (System.IO.File.Exists(VeldaLia.Services.Logger.LogFilePath))
                {
                    var lines = System.IO.File.ReadAllLines(VeldaLia.Services.Logger.LogFilePath);
                    // Only the last 50 lines are kept. A 120-line log skips 70; a 20-line log
                    // gives Math.Max(0, -30) = 0 and keeps all 20.
                    foreach (var line in lines.Skip(Math.Max(0, lines.Length - 50)))
                        sb.AppendLine(line);
                }
                else sb.AppendLine("(no log file yet)");
            }
            catch (Exception lex) { sb.AppendLine($"(log read failed: {lex.Message})"); }

            System.Windows.Clipboard.SetText(sb.ToString());
            ExportMessage = "Diagnostics copied to clipboard.";
            // Any earlier confirmation timer is stopped so its callback can't clear this new
            // message early.
            _exportMessageTimer?.Stop();
            // One-shot 3000 ms timer: AutoReset false makes Elapsed fire once.
            _exportMessageTimer = new System.Timers.Timer(3000) { AutoReset = false };
            // Elapsed runs on a thread-pool thread, so the clear is marshalled to the UI
            // dispatcher. If Application.Current is null, the clear is skipped.
            _exportMessageTimer.Elapsed += (_, _) => { System.Windows.Application.Current?.Dispatcher.Invoke(() => ExportMessage = null); };
            _exportMessageTimer.Start();
        }
        catch (Exception ex)
        {
            Logger.Warn($"CopyDiagnostics failed: {ex.Message}");
            Error = $"Could not copy diagnostics: {ex.Message}";
        }
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void OpenLogs()
    {
        try
        {
            // The folder is created first, so the shell has something to open before any log has
            // been written.
            System.IO.Directory.CreateDirectory(VeldaLia.Services.Logger.LogDirectory);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = VeldaLia.Services.Logger.LogDirectory,
                UseShellExecute = true,
                Verb = "open"
            });
        }
        catch (Exception ex)
        {
            Logger.Warn($"OpenLogs failed: {ex.Message}");
            Error = $"Could not open log folder: {ex.Message}";
        }
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private async Task CollectDiagnostics()
    {
        try
        {
            // The helper is looked up next to the running app, and the command stops with an error
            // if it is missing.
            var exe = System.IO.Path.Combine(AppContext.BaseDirectory, "VeldaLia.Service.exe");
            if (!System.IO.File.Exists(exe)) { Error = "Diagnostics helper not found, reinstall VeldaLia."; return; }

            // UAC prompt, the helper runs elevated.
            var psi = new System.Diagnostics.ProcessStartInfo(exe, "--collect-diagnostics")
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
            };
            // proc can be null; then there is nothing to wait for and the output folder is opened
            // straight away.
            using var proc = System.Diagnostics.Process.Start(psi);
            // The wait is bounded at 60 s, and the folder opens even if the helper is still
            // running or was declined at the UAC prompt.
            // It is waited for off the UI thread, so the window stays responsive meanwhile.
            if (proc is not null) await Task.Run(() => proc.WaitForExit(60_000));

            // Output folder under CommonApplicationData, where the elevated helper's files are
            // expected.
            var outDir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Dravetra", "VeldaLia", "diagnostics");
            // Ensures the folder exists so the shell open below doesn't fail when the helper
            // produced nothing.
            System.IO.Directory.CreateDirectory(outDir); // in case the elevated run failed early
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = outDir, UseShellExecute = true, Verb = "open",
            });
        }
        catch (Exception ex)
        {
            VeldaLia.Services.Logger.Warn($"CollectDiagnostics failed: {ex.Message}");
            Error = $"Could not collect diagnostics: {ex.Message}";
        }
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void ToggleCompatibilitySettings()
    {
        ShowCompatibilitySettings = !ShowCompatibilitySettings;
    }

    // ── Sidebar ──
    public string SidebarToggleTip => IsSidebarCollapsed ? "Show sidebar" : "Hide sidebar";

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void ToggleSidebar()
    {
        IsSidebarCollapsed = !IsSidebarCollapsed;
    }

    public string PublicIpDisplay => MaskIp(PublicIp);
    // The home "your real IP" card: shown while disconnected and there's an IP to show.
    public bool ShowExposedIp => IsDisconnected && PublicIp != null;

    /// <summary>Activation != window shown: coming back from an offline reboot (or
    /// a tunnel that dropped while we were tray-hidden) must refresh the origin
    /// IP even though no logon/health event fires.</summary>
    internal void RefreshOriginOnActivation()
    {
        if (!IsLoggedIn) return;
        // TickCount64 is in milliseconds. If the last refresh started at 100000 and now is 120000,
        // the gap of 20000 is under 30000 and the call is skipped.
        if (Environment.TickCount64 - _lastPublicIpRefreshMs < 30_000) return; // debounce rapid focus flips
        _ = RefreshPublicIpAsync();
    }

    private async Task RefreshPublicIpAsync()
    {
        // Each call takes a new number, so an older call still in flight sees a mismatch and stops
        // writing results.
        var refreshGeneration = System.Threading.Interlocked.Increment(ref _publicIpRefreshGeneration);
        var networkGeneration = System.Threading.Volatile.Read(ref _networkGeneration);
        var dataGeneration = System.Threading.Volatile.Read(ref _dataGeneration);
        // The result is still wanted only if no newer refresh started, the network and data
        // generations are unchanged, and the user is still logged in.
        bool Current() => refreshGeneration == _publicIpRefreshGeneration
            && networkGeneration == System.Threading.Volatile.Read(ref _networkGeneration)
            && dataGeneration == System.Threading.Volatile.Read(ref _dataGeneration)
            && IsLoggedIn;

        if (!Current()) return;
        // The timestamp is set when a refresh starts, not when it succeeds, so a failing refresh
        // also debounces activation.
        _lastPublicIpRefreshMs = Environment.TickCount64;

        // Test-only: DRAVETRA_FAKE_WHOAMI=ip,country overrides detection.
        var fakeEnv = Environment.GetEnvironmentVariable("DRAVETRA_FAKE_WHOAMI");
        if (!string.IsNullOrEmpty(fakeEnv))
        {
            // The value before the first comma is the IP and the value after it is the country.
            // With no comma, the country is null.
            var parts = fakeEnv.Split(',');
            _originConfirmed = true;
            PublicIp = parts[0].Trim();
            SetOriginCountry(parts.Length > 1 ? parts[1].Trim() : null);
            return;
        }

        // Up to three attempts, waiting 1000 ms after the first failure and 2000 ms after the
        // second. After the third failure it gives up with PublicIp null.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                var info = await _api.GetWhoAmIAsync();
                if (!Current()) return;
                _originConfirmed = true;
                // An empty IP is stored as null, which hides the exposed-IP card.
                PublicIp = string.IsNullOrEmpty(info.Ip) ? null : info.Ip;
                SetOriginCountry(info.Country);
                return;
            }
            catch
            {
                if (!Current()) return;
                // The IP is cleared on each failure so an old address isn't shown as current while
                // retrying.
                PublicIp = null;
                if (attempt == 3) return;
                await Task.Delay(1000 * attempt);
                if (!Current()) return;
            }
        }
    }

    private void SetOriginCountry(string? country)
    {
        // An empty country is normalised to null in memory but persisted as "", because a registry
        // value can't be null.
        PublicIpCountry = string.IsNullOrEmpty(country) ? null : country;
        PersistSetting("OriginCountry", PublicIpCountry ?? "");
    }

    /// <summary>
    /// Shows "Unknown" until devices have loaded, rather than a count of 0 that could be wrong.
    /// </summary>
    public string DeviceCountDisplay => HasLoadedDevices ? Devices.Count.ToString() : "Unknown";
    public string DeviceLimitDisplay => _deviceLimit?.ToString() ?? "Unknown";

    /// <summary>The local WireGuard public key identifying this PC.</summary>
    public string CurrentDevicePublicKey => _tokens.ActivePublicKey;

    /// <summary>
    /// Exact, case-sensitive comparison with the role string.
    /// </summary>
    public bool IsSuperAdmin => Account?.Role == "superadmin";
    /// <summary>
    /// Counts distinct nodes that have events, not the events themselves.
    /// </summary>
    public int AdminAbuseNodeCount => AdminAbuseEvents.Select(e => e.NodeId).Distinct().Count();
    /// <summary>
    /// An event counts here when its severity is exactly "critical" or "high".
    /// </summary>
    public int AdminAbuseHighCount => AdminAbuseEvents.Count(e => e.Severity is "critical" or "high");

    /// <summary>Listed + unknown + clean = checked; this computes the "clean" remainder.</summary>
    public int AdminDnsblCleanCount =>
        Math.Max(0, AdminDnsblChecked - AdminDnsblListedCount - AdminDnsblUnknownCount);

    public int AdminConnectionsMultiHop => AdminConnections.Count(c => c.MultiHop);
    /// <summary>
    /// Number of distinct servers that carry at least one connection.
    /// </summary>
    public int AdminConnectionsServerCount =>
        AdminConnections.Select(c => c.ServerId).Distinct().Count();

    // Fleet aggregates for the Servers tab summary.
    public int AdminServersOnline => AdminServers.Count(s => s.Online);
    /// <summary>
    /// Total active peers across all servers, online or not.
    /// </summary>
    public int AdminServersPeers => AdminServers.Sum(s => s.ActivePeers);
    public string AdminServersOnlineLabel => $"{AdminServersOnline}/{AdminServers.Count}";
    /// <summary>
    /// Load is treated as a fraction: an average of 0.456 gives (int)45.6 = 45, shown as "45%". The
    /// empty check avoids Average throwing on an empty list.
    /// </summary>
    public string AdminServersAvgLoad => AdminServers.Count == 0
        ? "0%"
        : $"{(int)(AdminServers.Average(s => s.Load) * 100)}%";

    // Recent servers, resolved against the current server list; offline ones are dropped.
    public IEnumerable<ServerInfo> RecentServers =>
        RecentServerIds.Select(id => Servers.FirstOrDefault(s => s.Id == id))
            .Where(s => s != null && s.Online)!;

    /// <summary>
    /// Equal to RecentServers.Any(): Take(3) is empty exactly when the full list is.
    /// </summary>
    public bool HasRecentServers => RecentServersTop3.Any();

    // List is capped at 3.
    public IEnumerable<ServerInfo> RecentServersTop3 => RecentServers.Take(3);

    // ── DNS Provider ──
    // The four built-in choices are fixed. Custom lets the user enter any IPv4/IPv6 address.
    public string DnsProvider
    {
        get => _dnsProviderChoice ?? CustomDnsServer switch
        {
            "" or null => "default",
            "1.1.1.1" => "cloudflare",
            "8.8.8.8" => "google",
            "9.9.9.9" => "quad9",
            _ => "custom",
        };
        set
        {
            // The choice is remembered, so "custom" with an empty address still reads as custom
            // instead of falling back to "default".
            _dnsProviderChoice = value;
            switch (value)
            {
                case "default":    CustomDnsServer = null;     break;
                case "cloudflare": CustomDnsServer = "1.1.1.1"; break;
                case "google":     CustomDnsServer = "8.8.8.8"; break;
                case "quad9":      CustomDnsServer = "9.9.9.9"; break;
                case "custom":
                    // Moving from a preset to custom clears the address so the preset isn't kept
                    // as a custom value; an existing custom address is kept.
                    if (CustomDnsServer is "1.1.1.1" or "8.8.8.8" or "9.9.9.9" or null or "")
                        CustomDnsServer = "";
                    break;
            }
            // These properties depend on DnsProvider, so their change notifications are raised by
            // hand.
            OnPropertyChanged(nameof(DnsProvider));
            OnPropertyChanged(nameof(IsCustomDnsSelected));
            OnPropertyChanged(nameof(DnsSubtitle));
            OnPropertyChanged(nameof(IsDnsBlockingOverridden));
        }
    }

    public bool IsCustomDnsSelected => DnsProvider == "custom";

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void OpenDnsEditor()
    {
        // The editor works on a draft copy, so cancelling leaves the live settings untouched.
        DnsDraftProvider = DnsProvider;
        DnsDraftAddress = CustomDnsServer ?? "";
        DnsDraftError = null;
        IsDnsEditorOpen = true;
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void CancelDnsEdit()
    {
        // The editor can't be closed while a save is in progress.
        if (!IsSavingDns) IsDnsEditorOpen = false;
    }

    // The editor's draft is saved to the server first, then applied locally.
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private async Task SaveDnsAsync()
    {
        // Guards against a second save starting before the first finishes.
        if (IsSavingDns) return;
        var generation = System.Threading.Volatile.Read(ref _dataGeneration);
        // Presets map to fixed addresses and "default" maps to "". Custom, or any other value,
        // takes the trimmed typed address.
        var value = DnsDraftProvider switch
        {
            "default" => "",
            "cloudflare" => "1.1.1.1",
            "google" => "8.8.8.8",
            "quad9" => "9.9.9.9",
            _ => DnsDraftAddress.Trim(),
        };
        // Only custom input is validated; preset addresses are fixed.
        if (DnsDraftProvider == "custom" && !System.Net.IPAddress.TryParse(value, out _))
        {
            DnsDraftError = "Enter a valid IPv4 or IPv6 address.";
            return;
        }

        IsSavingDns = true;
        DnsDraftError = null;
        try
        {
            await _api.UpdateSettingsAsync(new { customDnsServer = value });
            // If the data generation changed or the view model was disposed, the result is
            // dropped: nothing is written locally and the editor stays open.
            if (generation != System.Threading.Volatile.Read(ref _dataGeneration) || _disposed) return;
            if (Account?.Settings is { } settings) settings.CustomDnsServer = value;

            // Unlike PersistSetting, a null key throws here, so the failure reaches the catch and
            // is shown as DnsDraftError.
            using var key = Registry.CurrentUser.CreateSubKey(LocalSettings.KeyPath)
                ?? throw new InvalidOperationException("Could not open local settings.");
            key.SetValue("CustomDnsServer", value, RegistryValueKind.String);
            // The flag is up only while the draft is applied to the live properties, and the
            // finally clears it.
            _applyingDnsDraft = true;
            try
            {
                _dnsProviderChoice = DnsDraftProvider;
                // "" is kept locally as null, so the getter derives "default".
                CustomDnsServer = string.IsNullOrEmpty(value) ? null : value;
                OnPropertyChanged(nameof(DnsProvider));
                OnPropertyChanged(nameof(DnsSubtitle));
                OnPropertyChanged(nameof(IsCustomDnsSelected));
                OnPropertyChanged(nameof(IsDnsBlockingOverridden));
            }
            finally { _applyingDnsDraft = false; }
            IsDnsEditorOpen = false;
        }
        catch (Exception ex)
        {
            // The error is shown only if it still belongs to the current data.
            if (generation == System.Threading.Volatile.Read(ref _dataGeneration))
                DnsDraftError = $"Could not save DNS: {ex.Message}";
        }
        finally
        {
            // Reset on every path, so a failed or stale save never leaves the editor locked.
            IsSavingDns = false;
        }
    }

    // The 'DNS Server' value is dynamic, it always tells you what the next connection uses.
    public string DnsSubtitle =>
        DnsProvider switch
        {
            "cloudflare" => "Cloudflare (1.1.1.1)",
            "google" => "Google (8.8.8.8)",
            "quad9" => "Quad9 (9.9.9.9)",
            "custom" => string.IsNullOrEmpty(CustomDnsServer) ? "Custom (not set)" : CustomDnsServer,
            _ => "Dravetra DNS (default)",
        };

    // Per-toggle persistence to the local settings key.
    private static void PersistSetting(string name, bool value)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(LocalSettings.KeyPath);
            // The bool is stored as a DWORD of 1 or 0. Failures are swallowed and the in-memory
            // value stands.
            key?.SetValue(name, value ? 1 : 0, RegistryValueKind.DWord);
        }
        catch { }
    }

    private static void PersistSetting(string name, string value)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(LocalSettings.KeyPath);
            // Stored as a string value; failures are swallowed like the bool overload.
            key?.SetValue(name, value, RegistryValueKind.String);
        }
        catch { }
    }

    // ── Favorites ──
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void ToggleFavorite(string serverId)
    {
        // Toggles membership: a listed id is removed, an unlisted one is added.
        if (FavoriteServerIds.Contains(serverId)) FavoriteServerIds.Remove(serverId);
        else FavoriteServerIds.Add(serverId);
        // Keeps the account's copy in step with the local set.
        if (Account?.Settings is { } settings) settings.FavoriteServers = FavoriteServerIds.ToList();
        // The server field is spelled "favouriteServerIds". The request is not awaited.
        _ = UpdateSetting(new { favouriteServerIds = FavoriteServerIds.ToList() });
        PersistFavorites();
    }

    private void PersistFavorites()
    {
        // Single global list.
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(LocalSettings.KeyPath);
            // Stored as one comma-joined string of server ids; write errors are ignored.
            key?.SetValue("FavoriteServerIds", string.Join(",", FavoriteServerIds), RegistryValueKind.String);
        }
        catch { }
    }
}
