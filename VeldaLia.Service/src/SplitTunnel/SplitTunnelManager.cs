using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace VeldaLia.Services.SplitTunnel;

/// <summary>
/// Owns the split tunnel driver's whole lifecycle for the service: the WFP
/// sublayers, the device, the event pump and the small management surface the command
/// handlers drive.
///
/// Engage sequence: load driver → add the baseline and DNS sublayers → open the device →
/// initialize → register processes → set configuration → register addresses.
///
/// Everything that changes driver state runs under one gate, so two applies never
/// interleave.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SplitTunnelManager : IAsyncDisposable
{
    /// <summary>
    /// One permit: every path that touches the device, the sublayers or the cached paths and
    /// addresses holds this, including the timer callback.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Window after the last address-change notification before re-registering; each new
    /// notification restarts it, so a burst of changes costs one registration.
    /// </summary>
    private readonly TimeSpan _addressDebounce = TimeSpan.FromMilliseconds(750);

    private SplitTunnelDevice? _device;
    private CancellationTokenSource? _pumpCts;
    private Task? _pump;
    private System.Timers.Timer? _addressDebounceTimer;
    private bool _addressWatcherAttached;

    // Last device paths that were applied, so the address watcher only re-registers
    // while a configuration is engaged.
    private List<string> _devicePaths = new();
    private string? _tunnelAlias;
    private IPAddress? _serverIp;
    private string? _lastError;

    /// <summary>
    /// Reports whether the split tunnel driver package ships with this build. When it
    /// does not, every apply is refused up front.
    /// </summary>
    public bool IsAvailable => SplitTunnelDriverInstaller.IsPackagePresent;

    /// <summary>
    /// Engaged means both a device handle and at least one excluded path; a failed apply clears the
    /// paths, so it reads not engaged even with the driver loaded.
    /// </summary>
    public SplitTunnelStatus Status => new(
        Available: IsAvailable,
        Loaded: SplitTunnelDriverInstaller.IsDriverLoaded,
        Engaged: _devicePaths.Count > 0 && _device is not null,
        AppCount: _devicePaths.Count,
        Error: _lastError);

    /// <summary>
    /// Drive the driver to "exactly these programs excluded". An empty list unloads the
    /// driver rather than leaving it engaged with nothing to do.
    /// </summary>
    public async Task<bool> ApplyAsync(
        IReadOnlyList<string> appPaths,
        string tunnelAlias,
        IPAddress serverIp,
        CancellationToken ct = default)
    {
        // Checked before taking the gate, so a missing package never waits behind another apply.
        if (!IsAvailable)
        {
            _lastError = "Split tunnel driver is not installed with this build.";
            return false;
        }

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Cached before anything can fail so the address watcher uses the latest tunnel and
            // server even after an error.
            _tunnelAlias = tunnelAlias;
            _serverIp = serverIp;

            // Unresolvable paths are dropped, so a list of only unresolvable paths is treated as
            // the feature being off.
            var devicePaths = ResolveDevicePaths(appPaths);
            if (devicePaths.Count == 0)
            {
                // Feature off: disengage and unload. Unloading also removes the sublayers.
                await DisengageLockedAsync().ConfigureAwait(false);
                await UnloadLockedAsync().ConfigureAwait(false);
                return true;
            }

            var sw = Stopwatch.StartNew();
            EnsureEngagedLocked();
            var msEngage = sw.ElapsedMilliseconds;

            sw.Restart();
            var device = _device!;
            // Configuration replaces the whole excluded set; it must come after engage, which
            // guarantees an open device in Ready or Engaged.
            device.SetConfiguration(devicePaths);
            var msConfig = sw.ElapsedMilliseconds;

            sw.Restart();
            var addresses = ResolveAddresses(tunnelAlias, serverIp);
            var msAddr = sw.ElapsedMilliseconds;

            sw.Restart();
            device.RegisterAddresses(addresses);
            Logger.Info($"Split tunnel steps: engage={msEngage}ms setConfig={msConfig}ms " +
                        $"resolveAddresses={msAddr}ms registerAddresses={sw.ElapsedMilliseconds}ms");

            // Recorded only after the driver accepted both configuration and addresses, so Status
            // never counts paths that were not applied.
            _devicePaths = devicePaths;
            _lastError = null;
            // Attached after success only; attaching is a no-op when already attached.
            AttachAddressWatcher();

            ServiceDiagnostics.KillSwitchEvent(
                $"SPLIT-TUNNEL apps={devicePaths.Count} state={device.GetState()} tunnel={tunnelAlias}",
                warning: false);
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or ArgumentException)
        {
            _lastError = ex.Message;
            ServiceDiagnostics.KillSwitchEvent($"SPLIT-TUNNEL-FAILED {ex.Message}", warning: true);
            // Clears configuration but keeps the device and pump, so the next apply skips loading
            // and initializing.
            await SafeDisengageLockedAsync().ConfigureAwait(false);
            return false;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Clear the configuration, keep the driver loaded.</summary>
    public async Task DisengageAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            await SafeDisengageLockedAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Teardown for service shutdown: stop the pump and release the device.</summary>
    public async Task ShutdownAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Detached first so no timer callback queues behind the gate while the device is being
            // released.
            DetachAddressWatcher();
            // The pump is stopped before disposal because it reads the device field on every loop.
            await StopPumpAsync().ConfigureAwait(false);

            if (_device is not null)
            {
                // Clear and reset failures are logged and teardown continues, so the device handle
                // is always released.
                try { _device.ClearConfiguration(); }
                catch (Win32Exception ex) { Logger.Warn("Split tunnel clear failed: " + ex.Message); }
                try { _device.Reset(); }
                catch (Win32Exception ex) { Logger.Warn("Split tunnel reset failed: " + ex.Message); }
                _device.Dispose();
                _device = null;
            }

            _devicePaths = new List<string>();
        }
        finally
        {
            _gate.Release();
        }
    }

    // ------------------------------------------------------------------
    // Engage sequence
    // ------------------------------------------------------------------

    private void EnsureEngagedLocked()
    {
        // Load, sublayers and open happen only once per device handle; later calls resume from
        // whatever state the driver reports.
        if (_device is null)
        {
            SplitTunnelDriverInstaller.Load();
            SplitTunnelSublayers.Ensure();
            _device = SplitTunnelDevice.Open();
        }

        var device = _device;
        var state = device.GetState();

        // Zombie cannot be recovered from here; throwing makes the apply fail and disengage.
        if (state == SplitTunnelState.Zombie)
            throw new InvalidOperationException("Split tunnel driver is in the zombie state; a reboot is required.");

        // The state checks fall through in order: Started leads to Initialized, which leads to
        // Ready, within one call.
        if (state == SplitTunnelState.Started)
        {
            // Initialize receives the sublayer keys, so the sublayers must already exist; Ensure
            // runs before Open for that reason.
            device.Initialize(SplitTunnelSublayers.Baseline, SplitTunnelSublayers.Dns);
            state = device.GetState();
        }

        if (state == SplitTunnelState.Initialized)
        {
            // The driver receives the current process tree so that children of excluded programs
            // are covered from the start.
            device.RegisterProcesses(ProcessTree.Snapshot());
            state = device.GetState();
        }

        if (state is not (SplitTunnelState.Engaged or SplitTunnelState.Ready))
            throw new InvalidOperationException($"Split tunnel driver stuck in state {state}.");

        // No-op if the pump is already running.
        StartPump();
    }

    // ------------------------------------------------------------------
    // Disengage
    // ------------------------------------------------------------------

    private async Task DisengageLockedAsync()
    {
        // Without a device there is nothing to clear, but the cached paths are still emptied so
        // Status reports disengaged.
        if (_device is null) { _devicePaths = new List<string>(); return; }
        _device.ClearConfiguration();
        _devicePaths = new List<string>();
        DetachAddressWatcher();
        // The pump keeps running; it is only stopped on unload or shutdown.
        await Task.CompletedTask.ConfigureAwait(false);
    }

    /// <summary>
    /// Only Win32 errors are swallowed; other exceptions still reach the caller.
    /// </summary>
    private async Task SafeDisengageLockedAsync()
    {
        try { await DisengageLockedAsync().ConfigureAwait(false); }
        catch (Win32Exception ex) { Logger.Warn("Split tunnel disengage failed: " + ex.Message); }
    }

    /// <summary>Feature off: reset and release the device, then unload the driver and remove the sublayers.</summary>
    private async Task UnloadLockedAsync()
    {
        DetachAddressWatcher();
        // The pump must stop before the device is disposed and set to null.
        await StopPumpAsync().ConfigureAwait(false);

        if (_device is not null)
        {
            try { _device.Reset(); }
            catch (Win32Exception ex) { Logger.Warn("Split tunnel reset before unload failed: " + ex.Message); }
            _device.Dispose();
            _device = null;
        }

        try
        {
            // Sublayers are removed only after the driver uninstall has returned; if Uninstall
            // throws, the sublayers stay.
            SplitTunnelDriverInstaller.Uninstall();
            SplitTunnelSublayers.Remove();
            ServiceDiagnostics.KillSwitchEvent("SPLIT-TUNNEL unloaded (feature off)", warning: false);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            // A failed unload is reported rather than retried here.
            Logger.Warn("Split tunnel driver unload failed: " + ex.Message);
        }
    }

    // ------------------------------------------------------------------
    // Address resolution
    // ------------------------------------------------------------------

    private List<string> ResolveDevicePaths(IReadOnlyList<string> appPaths)
    {
        var result = new List<string>();
        foreach (var appPath in appPaths)
        {
            var device = DevicePath.ToDevicePath(appPath);
            if (device is null)
            {
                Logger.Warn($"Split tunnel: cannot resolve '{appPath}' to a device path; skipping.");
                continue;
            }
            // Duplicate paths are compared without case, so the same path in different case is
            // sent once.
            if (!result.Contains(device, StringComparer.OrdinalIgnoreCase)) result.Add(device);
        }
        return result;
    }

    /// <summary>
    /// Work out which local addresses the driver has to know. The tunnel's own
    /// addresses are read from the interface with the tunnel's name.
    ///
    /// The physical interface is located through the route toward the VPN server
    /// (<c>GetBestInterface</c>), with the first Up adapter that has a gateway as a
    /// fallback when the route query finds nothing.
    /// </summary>
    internal static SplitTunnelAddresses ResolveAddresses(string tunnelAlias, IPAddress serverIp)
    {
        // Zero means no route was found or the server is not IPv4; no interface is then matched by
        // index.
        var bestIndex = BestInterfaceIndex(serverIp);

        IPAddress? tunnelV4 = null;
        IPAddress? tunnelV6 = null;
        IPAddress? internetV4 = null;
        IPAddress? internetV6 = null;

        NetworkInterface? fallback = null;
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                continue;

            var properties = ni.GetIPProperties();
            // Tunnel matching is by interface name, not index, and that interface is never taken
            // as the physical one.
            if (string.Equals(ni.Name, tunnelAlias, StringComparison.OrdinalIgnoreCase))
            {
                (tunnelV4, tunnelV6) = FirstUnicast(properties);
                continue;
            }

            // Each matching interface overwrites the earlier result, so the last one in
            // enumeration order is used.
            if (bestIndex != 0 && InterfaceIndex(properties) == bestIndex)
            {
                (internetV4, internetV6) = FirstUnicast(properties);
                continue;
            }

            // Keeps the first Up, non-loopback, non-tunnel adapter with a gateway; later ones
            // never replace it.
            fallback ??= properties.GatewayAddresses.Count > 0 ? ni : null;
        }

        // Used only when the route lookup gave no address of either family.
        if (internetV4 is null && internetV6 is null && fallback is not null)
            (internetV4, internetV6) = FirstUnicast(fallback.GetIPProperties());

        // Any of the four addresses may be null when no matching interface or address exists.
        return new SplitTunnelAddresses(tunnelV4, internetV4, tunnelV6, internetV6);
    }

    private static uint BestInterfaceIndex(IPAddress? destination)
    {
        if (destination is null || destination.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            return 0;

        // GetBestInterface wants the address as a network-order DWORD.
        uint networkOrderAddress = BitConverter.ToUInt32(destination.GetAddressBytes(), 0);

        // A nonzero return is treated as no route, the same as a non-IPv4 destination.
        return GetBestInterface(networkOrderAddress, out uint index) == 0 ? index : 0;
    }

    private static uint InterfaceIndex(IPInterfaceProperties properties)
    {
        // An interface without IPv4 gives index 0, so it never matches a real best index.
        try { return (uint)properties.GetIPv4Properties().Index; }
        catch (NetworkInformationException) { return 0; }
    }

    /// <summary>
    /// Either item may be null despite the non-null tuple type; callers store them as nullable.
    /// </summary>
    private static (IPAddress V4, IPAddress V6) FirstUnicast(IPInterfaceProperties properties)
    {
        IPAddress? v4 = null;
        IPAddress? v6 = null;
        foreach (var unicast in properties.UnicastAddresses)
        {
            // IPv6 link-local addresses are skipped; IPv4 takes the first address of any scope.
            if (v4 is null && unicast.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                v4 = unicast.Address;
            else if (v6 is null
                     && unicast.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
                     && !unicast.Address.IsIPv6LinkLocal)
                v6 = unicast.Address;
        }
        return (v4!, v6!);
    }

    [System.Runtime.InteropServices.DllImport("iphlpapi.dll", SetLastError = false)]
    private static extern int GetBestInterface(uint destAddr, out uint bestIfIndex);

    // ------------------------------------------------------------------
    // Underlay address watcher. When the physical underlay changes
    // (Wi‑Fi ↔ cell), re-register the addresses once Windows reports
    // the change.
    // ------------------------------------------------------------------

    private void AttachAddressWatcher()
    {
        if (_addressWatcherAttached)
            return;

        // AutoReset false makes it a one-shot timer that OnNetworkAddressChanged restarts.
        _addressDebounceTimer = new System.Timers.Timer(_addressDebounce.TotalMilliseconds) { AutoReset = false };
        _addressDebounceTimer.Elapsed += (_, _) => ReRegisterAddresses();

        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        _addressWatcherAttached = true;
    }

    private void DetachAddressWatcher()
    {
        if (!_addressWatcherAttached)
            return;

        NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
        _addressDebounceTimer?.Stop();
        _addressDebounceTimer?.Dispose();
        _addressDebounceTimer = null;
        _addressWatcherAttached = false;
    }

    private void OnNetworkAddressChanged(object? sender, EventArgs e)
    {
        // Read into a local so a concurrent detach that nulls the field cannot cause a null
        // dereference here.
        var timer = _addressDebounceTimer;
        if (timer is null)
            return;
        timer.Stop();
        timer.Start();
    }

    private void ReRegisterAddresses()
    {
        // Best-effort — if the gate cannot be taken within five seconds, skip this
        // cycle; the next network change will trigger another attempt.
        if (!_gate.Wait(TimeSpan.FromSeconds(5)))
            return;

        try
        {
            // The state may have changed while waiting for the gate; with nothing engaged there is
            // nothing to register.
            if (_device is null || _devicePaths.Count == 0 || _tunnelAlias is null)
                return;

            var addresses = ResolveAddresses(_tunnelAlias, _serverIp!);
            _device.RegisterAddresses(addresses);
            Logger.Info($"Split tunnel: re-registered addresses " +
                        $"(tunnel4={addresses.TunnelV4} net4={addresses.InternetV4})");
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            _lastError = ex.Message;
            Logger.Warn("Split tunnel: address re-registration failed: " + ex.Message);
        }
        finally
        {
            _gate.Release();
        }
    }

    // ------------------------------------------------------------------
    // Event pump
    // ------------------------------------------------------------------

    private void StartPump()
    {
        if (_pump is not null) return;
        _pumpCts = new CancellationTokenSource();
        var ct = _pumpCts.Token;
        // Dedicated long-running task: dequeuing events blocks, so running it on a
        // ThreadPool thread would park a pool worker for the life of the pump.
        _pump = Task.Factory.StartNew(
            () => PumpLoop(ct),
            ct,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default);
    }

    private void PumpLoop(CancellationToken ct)
    {
        // Exits on cancellation, when the device is cleared, or when a dequeue is cancelled.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var device = _device;
                if (device is null) break;
                var evt = device.DequeueEvent(ct);
                if (evt is not null) Report(evt);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) when (ex is Win32Exception or ObjectDisposedException)
            {
                if (ct.IsCancellationRequested) break;
                // A device hiccup shouldn't end the pump; back off and retry.
                Logger.Warn("Split tunnel event pump: " + ex.Message);
                // Waits on the token's handle so cancellation cuts the one-second backoff short.
                ct.WaitHandle.WaitOne(TimeSpan.FromSeconds(1));
            }
        }
    }

    private static void Report(SplitTunnelEvent evt)
    {
        var dosPath = DevicePath.ToDosPath(evt.ImageName);
        // Event ids not listed here are ignored.
        switch (evt.Id)
        {
            case SplitTunnelEventId.StartSplittingProcess:
                Logger.Info($"Split tunnel: pid {evt.ProcessId} excluded ({evt.Reason}) {dosPath}");
                break;
            case SplitTunnelEventId.StopSplittingProcess:
                Logger.Info($"Split tunnel: pid {evt.ProcessId} no longer excluded ({evt.Reason}) {dosPath}");
                break;
            case SplitTunnelEventId.ErrorStartSplittingProcess:
            case SplitTunnelEventId.ErrorStopSplittingProcess:
                ServiceDiagnostics.KillSwitchEvent(
                    $"SPLIT-TUNNEL-LEAK pid={evt.ProcessId} op={evt.Id} image={dosPath}", warning: true);
                break;
            case SplitTunnelEventId.ErrorMessage:
                ServiceDiagnostics.KillSwitchEvent(
                    $"SPLIT-TUNNEL-ERROR status=0x{evt.Status:X8} {evt.ImageName}", warning: true);
                break;
        }
    }

    private async Task StopPumpAsync()
    {
        var cts = _pumpCts;
        var pump = _pump;
        // The fields are cleared first so StartPump can create a new pump even if this one has not
        // finished stopping.
        _pumpCts = null;
        _pump = null;
        if (cts is null) return;
        await cts.CancelAsync().ConfigureAwait(false);
        if (pump is not null)
        {
            // After five seconds the stop is abandoned with a warning; the task may still be
            // running when the token source is disposed.
            try { await pump.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
            catch (TimeoutException) { Logger.Warn("Split tunnel event pump did not stop in time."); }
            catch (OperationCanceledException) { }
        }
        cts.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        // Shutdown takes the gate, so the gate can only be disposed after it has completed.
        await ShutdownAsync().ConfigureAwait(false);
        _gate.Dispose();
    }
}
