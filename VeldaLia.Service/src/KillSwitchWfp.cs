/*
 * Builds and installs a set of Windows Filtering Platform connect filters that block all outbound
 * IPv4 and IPv6 connections except chosen destinations, and removes them again. BuildPlan turns
 * the server endpoint and options into an ordered rule list. ArmLocked then installs each rule
 * through AddFilter and BuildConditions in one transaction, giving rule i the fixed key from
 * FilterKeyAt(i). Filters live on a lazily opened dynamic session held in _dynamicEngine, guarded
 * by Sync along with DnsGuardArmed. Teardown deletes every slot key both on that session and on a
 * fresh ordinary session, so filters from an earlier run are also removed. A separate two-filter
 * DNS guard uses its own keys and is re-armed whenever a lost session takes it away.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace VeldaLia.Services;

/// <summary>
/// Fail-CLOSED network egress lock built on WFP. While the VPN is connected, all
/// outbound connects are dropped by two unconditional ALE connect block filters
/// (one IPv4, one IPv6) at the lowest weight in the kill-switch sublayer, while
/// higher-weight permit filters let through the VPN server, the tunnel interface,
/// loopback, DHCP, and (opt-in) the local LAN, selected apps and the physical
/// adapters' DNS resolvers.
/// </summary>
[SupportedOSPlatform("windows")]
public static class KillSwitchWfp
{
    /// <summary>
    /// Every installed kill-switch filter takes one slot key. BuildPlan throws when a plan exceeds
    /// this, and teardown deletes all 128 keys whether or not they were used.
    /// </summary>
    const int MaxFilterSlots = 128;   // pre-generated key pool (checked when the plan is built)
    /// <summary>
    /// Applied separately to the IPv4 control-plane addresses and to the IPv4 DNS resolvers, so a
    /// plan can carry up to 64 such permits in total.
    /// </summary>
    const int MaxControlPlanePermits = 32; // cap on control-plane and resolver permits

    /// <summary>
    /// Every filter added here, blocks and permits alike, goes into this one sublayer.
    /// SplitTunnelSublayers.Ensure is called before each install so that the sublayer is in place
    /// before filters reference it.
    /// </summary>
    static Guid SubLayerKey = VeldaLia.Services.SplitTunnel.SplitTunnelSublayers.Baseline;
    const uint RPC_C_AUTHN_WINNT = 10;
    const uint FWPM_FILTER_FLAG_PERSISTENT = 0x00000001;
    const uint FWPM_FILTER_FLAG_BOOTTIME   = 0x00000002;
    const uint FWPM_SESSION_FLAG_DYNAMIC = 0x00000001;
    const uint FWP_ACTION_FLAG_TERMINATING = 0x00001000;
    const uint FWP_ACTION_BLOCK  = 0x00001001;
    const uint FWP_ACTION_PERMIT = 0x00001002;
    const uint FWP_MATCH_EQUAL = 0;
    const uint FWP_MATCH_FLAGS_ALL_SET = 6;
    const uint FWP_MATCH_FLAGS_NONE_SET = 8;
    const uint FWP_MATCH_NOT_EQUAL = 10;
    const uint FWP_UINT8 = 1;
    const uint FWP_UINT16 = 2;
    const uint FWP_BYTE_BLOB_TYPE = 12;
    const uint FWP_UINT32 = 3;
    const uint FWP_UINT64 = 4;
    const uint FWP_V4_ADDR_MASK = 0x00000100;
    const uint FWP_V6_ADDR_MASK = 0x00000101;
    const uint FWP_CONDITION_FLAG_IS_LOOPBACK = 0x00000001;
    // IANA protocol number used by the DHCP permit condition.
    const byte IPPROTO_UDP = 17;
    // Remote ports used by the DHCP and DNS conditions.
    const ushort DhcpV4ServerPort = 67;
    const ushort DhcpV6ServerPort = 547;
    const ushort DnsPort = 53;       // Do53
    const ushort DotPort = 853;      // DNS over TLS
    /// <summary>
    /// WFP error codes that teardown treats specially: a key that is not found counts as already
    /// deleted, so sweeping unused slots does not fail.
    /// </summary>
    const uint FWP_E_ALREADY_EXISTS = 0x80320009;
    const uint FWP_E_FILTER_NOT_FOUND = 0x80320003;

    /// <summary>
    /// P/Invoke bindings to the user-mode WFP management API. Each one returns a Win32-style
    /// status, where 0 means success, except FwpmFreeMemory0.
    /// </summary>
    [DllImport("fwpuclnt.dll", CharSet = CharSet.Unicode)]
    static extern uint FwpmGetAppIdFromFileName0(string fileName, out nint appId);
    [DllImport("fwpuclnt.dll")]
    static extern uint FwpmEngineOpen0(string? serverName, uint authnService, nint authIdentity, nint session, out nint engineHandle);
    [DllImport("fwpuclnt.dll")]
    static extern uint FwpmEngineClose0(nint engineHandle);
    [DllImport("fwpuclnt.dll")]
    static extern uint FwpmFilterDeleteByKey0(nint engineHandle, ref Guid key);
    [DllImport("fwpuclnt.dll")]
    static extern uint FwpmFilterGetByKey0(nint engineHandle, ref Guid key, out nint filter);
    [DllImport("fwpuclnt.dll")]
    static extern void FwpmFreeMemory0(ref nint p);
    [DllImport("fwpuclnt.dll")]
    static extern uint FwpmTransactionBegin0(nint engineHandle, uint flags);
    [DllImport("fwpuclnt.dll")]
    static extern uint FwpmTransactionCommit0(nint engineHandle);
    [DllImport("fwpuclnt.dll")]
    static extern uint FwpmTransactionAbort0(nint engineHandle);
    [DllImport("fwpuclnt.dll")]
    static extern uint FwpmFilterAdd0(nint engineHandle, ref FWPM_FILTER0 filter, nint sd, out ulong id);

    /// <summary>
    /// Address and prefix pairs that become PermitLan rules only when LAN access is allowed. They
    /// are parsed with IPAddress.Parse each time a plan is built.
    /// </summary>
    static readonly (string Address, byte Prefix)[] LanDiscoveryV4 = { ("169.254.0.0", 16), ("224.0.0.0", 4), ("255.255.255.255", 32) };
    static readonly (string Address, byte Prefix)[] LanDiscoveryV6 = { ("fe80::", 10), ("ff00::", 8) };

    [DllImport("iphlpapi.dll")]
    static extern int ConvertInterfaceIndexToLuid(uint interfaceIndex, out ulong interfaceLuid);

    /// <summary>
    /// Serialises every method that reads or changes _dynamicEngine, DnsGuardArmed or the installed
    /// filters. C# lock is reentrant, so Enable can call EnableDnsGuard while already holding it.
    /// </summary>
    static readonly object Sync = new();
    /// <summary>
    /// Opened on first use by AcquireEngineLocked and reset to zero by CloseEngineLocked. The
    /// kill-switch filters and the DNS-guard filters both live on this one handle.
    /// </summary>
    static nint _dynamicEngine = nint.Zero;   // dynamic session handle; its filters go away when it closes

    static readonly Guid FWPM_LAYER_ALE_AUTH_CONNECT_V4 = new("c38d57d1-05a7-4c33-904f-7fbceee60e82");
    static readonly Guid FWPM_LAYER_ALE_AUTH_CONNECT_V6 = new("4a72393b-319f-44bc-84c3-ba54dcb3b6b4");
    static readonly Guid FWPM_CONDITION_ALE_APP_ID = new("d78e1e87-8644-4ea5-9437-d809ecefc971");
    static readonly Guid FWPM_CONDITION_IP_REMOTE_ADDRESS = new("b235ae9a-1d64-49b8-a44c-5ff3d9095045");
    static readonly Guid FWPM_CONDITION_IP_LOCAL_INTERFACE = new("4cd62a49-59c3-4969-b7f3-bda5d32890a4");
    static readonly Guid FWPM_CONDITION_FLAGS = new("632ce23b-5167-435c-86d7-e903684aa80c");
    static readonly Guid FWPM_CONDITION_IP_PROTOCOL = new("3971ef2b-623e-4f9a-8cb1-6e79b806b9a7");
    static readonly Guid FWPM_CONDITION_IP_REMOTE_PORT = new("c35a604d-d22b-4e1a-91b4-68f674ee674b");

    public static bool UseWfp { get; set; } = true;

    /// <summary>
    /// Exposes the slot count so callers can iterate FilterKeyAt over every possible key.
    /// </summary>
    public static int FilterKeyCount => MaxFilterSlots;

    /// <summary>Fixed filter key per slot, so any earlier install can be swept by key.</summary>
    public static Guid FilterKeyAt(int index)
    {
        // The range check keeps the short field below from ever reaching 0 or going past 128.
        if (index < 0 || index >= MaxFilterSlots)
            throw new ArgumentOutOfRangeException(nameof(index), $"Filter slot {index} outside 0..{MaxFilterSlots - 1}");
        // Only the second field varies, holding index + 1. Slot 0 yields 1 and slot 127 yields
        // 128, so each slot maps to the same key on every run.
        return new Guid(unchecked((int)0xa1b2c3d4), (short)(index + 1), 0x4a2a,
            0x9f, 0x10, 0x2c, 0x6b, 0x5e, 0x0a, 0x1d, 0x77);
    }

    /// <summary>Pure planning step (no BFE contact): server endpoint + the
    /// control-plane IPs -> the ordered filter set. Throws
    /// ArgumentException on an unparseable endpoint IP.</summary>
    public static KillSwitchPlan BuildPlan(
        string serverEndpoint,
        IReadOnlyList<IPAddress>? controlPlaneIps = null,
        bool allowLan = false,
        IReadOnlyList<LanSubnet>? lanSubnets = null,
        IReadOnlyList<string>? permitApps = null,
        IReadOnlyList<IPAddress>? dnsResolvers = null)
    {
        // strip optional :port — WireGuard's Endpoint field is host:port
        string serverHost = serverEndpoint.Contains(':', StringComparison.Ordinal)
            ? serverEndpoint[..serverEndpoint.LastIndexOf(':')]
            : serverEndpoint;
        if (!IPAddress.TryParse(serverHost, out var serverIp))
            throw new ArgumentException("Invalid server IP: " + serverHost, nameof(serverEndpoint));
        // Selects which connect layer the main server permit uses. Enable later rejects IPv6
        // servers, but the plan itself still records the family.
        bool serverV6 = serverIp.AddressFamily == AddressFamily.InterNetworkV6;

        // Order matters: a rule's index becomes its key slot. The two unconditional blocks must
        // therefore stay at slots 0 and 1, which IsArmed probes. These nine base rules are always
        // present.
        var rules = new List<KillSwitchRule> {
            new(KillSwitchAction.Block, true, true, null, 32, null),    // all v4, unconditional
            new(KillSwitchAction.Block, false, true, null, 32, null),   // all v6
            new(KillSwitchAction.PermitServer, !serverV6, false, null, 32, null),
            new(KillSwitchAction.PermitLoopback, true, false, null, 32, null),
            new(KillSwitchAction.PermitLoopback, false, false, null, 32, null),
            new(KillSwitchAction.PermitTunnel, true, false, null, 32, null),
            new(KillSwitchAction.PermitTunnel, false, false, null, 32, null),
            new(KillSwitchAction.PermitDhcp, true, false, null, 32, null),  // lease renew
            new(KillSwitchAction.PermitDhcp, false, false, null, 32, null)
        };
        // LAN rules add one permit per distinct subnet plus 3 IPv4 and 2 IPv6 discovery permits.
        // With two adapter subnets that is 7 extra slots.
        if (allowLan) {
            foreach (var sub in (lanSubnets ?? Array.Empty<LanSubnet>()).Distinct()) {
                rules.Add(new KillSwitchRule(
                    KillSwitchAction.PermitLan, sub.Network.AddressFamily == AddressFamily.InterNetwork, false,
                    sub.Network, sub.PrefixLength, null));
            }
            // On-link discovery: link-local, multicast and broadcast destinations
            // lie outside every adapter's subnet.
            foreach (var (net4, pfx4) in LanDiscoveryV4)
                rules.Add(new KillSwitchRule(
                    KillSwitchAction.PermitLan, true, false,
                    IPAddress.Parse(net4), pfx4, null));
            foreach (var (net6, pfx6) in LanDiscoveryV6)
                rules.Add(new KillSwitchRule(
                    KillSwitchAction.PermitLan, false, false,
                    IPAddress.Parse(net6), pfx6, null));
        }
        // Each app takes two slots, one per address family. The path is only resolved to a WFP app
        // id later in BuildAppIdBlob, so a bad path fails at install time, not here.
        foreach (var app in permitApps ?? Array.Empty<string>()) {
            rules.Add(new KillSwitchRule(KillSwitchAction.PermitApp, true, false, null, 32, app));
            rules.Add(new KillSwitchRule(KillSwitchAction.PermitApp, false, false, null, 32, app));
        }
        // Only IPv4 control-plane addresses get permits, because RemoteV4Condition builds a 32-bit
        // address match. Addresses past the cap are logged rather than silently lost.
        if (controlPlaneIps is not null) {
            var controlPlaneV4 = controlPlaneIps
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                .Distinct()
                .ToList();
            // Example: 35 distinct IPv4 addresses give 32 PermitServer rules, and the warning
            // names the last 3.
            foreach (var ip in controlPlaneV4.Take(MaxControlPlanePermits))
                rules.Add(new KillSwitchRule(KillSwitchAction.PermitServer, true, false, ip, 32, null));
            if (controlPlaneV4.Count > MaxControlPlanePermits)
                Logger.Warn($"Kill switch: {controlPlaneV4.Count - MaxControlPlanePermits} control-plane IP(s) dropped " +
                            $"(cap {MaxControlPlanePermits}): {string.Join(", ", controlPlaneV4.Skip(MaxControlPlanePermits))}");
        }
        // DNS reachability for the physical adapters' IPv4 resolvers.
        foreach (var ip in (dnsResolvers ?? Array.Empty<IPAddress>()).Where(a => a.AddressFamily == AddressFamily.InterNetwork).Distinct().Take(MaxControlPlanePermits))
            rules.Add(new KillSwitchRule(KillSwitchAction.PermitDns, true, false, ip, 32, null));
        // One key slot per filter.
        if (rules.Count > MaxFilterSlots)
            throw new InvalidOperationException(
                $"Kill-switch plan needs {rules.Count} filters, only {MaxFilterSlots} key slots exist.");
        // Example plan size: LAN on with 2 subnets, 1 app, 3 control-plane IPs and 2 resolvers
        // gives 9 + 7 + 2 + 3 + 2 = 23 filters, well under 128.
        return new KillSwitchPlan(serverIp, rules);
    }

    /// <summary>Arm: sweep any earlier filters, then install the block + permit
    /// filters in one transaction on the dynamic session.</summary>
    public static void Enable(string serverEndpoint, string tunnelAlias,
        IReadOnlyList<IPAddress>? controlPlaneIps = null, bool allowLan = false,
        IReadOnlyList<string>? permitApps = null)
    {
        // Disable and CleanupStaleFilters don't check this flag.
        if (!UseWfp)
            return;
        // The on-link subnets and physical DNS resolvers are read from the live adapters, skipping
        // the tunnel alias, before any WFP work starts.
        var plan = BuildPlan(serverEndpoint, controlPlaneIps, allowLan,
            allowLan ? ResolveOnLinkSubnets(tunnelAlias) : null, permitApps,
            ResolvePhysicalDnsServers(tunnelAlias));
        // Only IPv4 servers are armed. PermitServer conditions always use RemoteV4Condition, which
        // needs a 4-byte address.
        if (plan.ServerIp.AddressFamily != AddressFamily.InterNetwork)
            throw new NotSupportedException("WFP kill switch currently supports IPv4 server endpoints only.");
        // The tunnel LUID is used by the PermitTunnel conditions and by the DNS guard.
        ulong tunnelLuid;
        try { tunnelLuid = ResolveInterfaceLuid(tunnelAlias); }
        catch (InvalidOperationException) {
            // No tunnel adapter (yet): everything blocks except the remaining permits.
            tunnelLuid = 0;
            // Dropping PermitTunnel avoids installing a permit that matches local interface LUID
            // 0. The later rules move down one index each, so slot numbers follow the trimmed
            // list.
            plan = plan with { Rules = plan.Rules.Where(r => r.Action != KillSwitchAction.PermitTunnel).ToList() };
        }

        lock (Sync) {
            // Captured before teardown, because teardown or the retry can close the dynamic
            // session. Closing it clears DnsGuardArmed along with the guard's filters.
            var guarded = DnsGuardArmed;
            // Sweep our filters first so a repeat enable doesn't leak filters.
            TeardownLocked(tolerateForeign: true);
            // ArmLocked throws InvalidOperationException for any failed WFP call. The retry below
            // therefore runs on a fresh session whether the failure came from a stale handle or a
            // rejected filter, and a second failure propagates.
            try { ArmLocked(plan, tunnelLuid); }
            catch (InvalidOperationException)
            {
                // The aborted transaction left nothing installed, so retrying on a new session
                // does not duplicate filters.
                CloseEngineLocked();        // a dead dynamic handle: reopen and retry once
                ArmLocked(plan, tunnelLuid);
            }
            finally
            {
                // A closed dynamic session took the DNS guard's filters with it; they go back on the new one.
                if (guarded && !DnsGuardArmed && tunnelLuid != 0) EnableDnsGuard(tunnelAlias);
            }
        }
        // These counts come from the plan actually armed, after any PermitTunnel rules were
        // removed, and feed only the diagnostic line.
        int lanPermits = plan.Rules.Count(r => r.Action == KillSwitchAction.PermitLan);
        int controlPermits = plan.Rules.Count(r => r.Action == KillSwitchAction.PermitServer) - 1; // minus server rule
        int dnsPermits = plan.Rules.Count(r => r.Action == KillSwitchAction.PermitDns);
        ServiceDiagnostics.KillSwitchEvent(
            $"ARM backend=wfp session=dynamic server={plan.ServerIp} filters={plan.Rules.Count} " +
            $"allowLan={allowLan} lanPermits={lanPermits} controlPermits={controlPermits} dnsPermits={dnsPermits}");
    }

    /// <summary>Dedicated DNS-guard filter keys, same family as the kill-switch slots.</summary>
    static Guid DnsGuardKey(short slot) => new(unchecked((int)0xa1b2c3d5), slot, 0x4a2a,
        0x9f, 0x10, 0x2c, 0x6b, 0x5e, 0x0a, 0x1d, 0x77);

    /// <summary>
    /// Set only after the guard's transaction commits. It is cleared by DisableDnsGuard and by
    /// CloseEngineLocked, since a closed dynamic session removes the guard's filters too.
    /// </summary>
    public static bool DnsGuardArmed { get; private set; }

    /// <summary>True when the config has no catch-all route and every configured
    /// DNS server lies inside one of its AllowedIPs routes.</summary>
    public static bool NeedsDnsGuard(string wgConfig)
    {
        // Lines are trimmed, so indented keys still match. A key matches only when written as "Key
        // =" with a space before the equals sign, compared case-insensitively.
        var lines = wgConfig.Split('\n').Select(l => l.Trim()).ToList();
        IEnumerable<string> Entries(string key) => lines
            .Where(l => l.StartsWith(key + " =", StringComparison.OrdinalIgnoreCase))
            .SelectMany(l => l[(l.IndexOf('=') + 1)..].Split(',',
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        // Entries that do not parse as networks become null, and they never contain a DNS address.
        var routes = Entries("AllowedIPs").Select(r => IPNetwork.TryParse(r, out var n) ? (IPNetwork?)n : null).ToList();
        if (routes.Any(n => n is { PrefixLength: 0 })) return false;   // catch-all route
        // Unparseable DNS entries are dropped. A config whose DNS entries are all hostnames
        // therefore has an empty list and returns false.
        var dns = Entries("DNS").Select(d => IPAddress.TryParse(d, out var ip) ? ip : null)
                                .OfType<IPAddress>().ToList();
        return dns.Count > 0 && dns.All(a => routes.Any(n => n is { } net && net.Contains(a)));
    }

    /// <summary>DNS guard: outbound DNS (port 53 and 853) is blocked unless it is
    /// loopback or leaves through the tunnel interface.</summary>
    public static IReadOnlyList<KillSwitchRule> DnsGuardRules { get; } = new[]
    {
        new KillSwitchRule(KillSwitchAction.BlockDns, true,  false, null, 32, null),
        new KillSwitchRule(KillSwitchAction.BlockDns, false, false, null, 32, null),
    };

    /// <summary>
    /// The first field differs from the kill-switch slot keys. DeleteAll never touches these, and
    /// they are deleted only through DnsGuardKeys.
    /// </summary>
    static readonly Guid[] DnsGuardKeys = { DnsGuardKey(1), DnsGuardKey(2) };

    public static void EnableDnsGuard(string tunnelAlias)
    {
        // Resolved before taking the lock. A missing tunnel throws InvalidOperationException here,
        // and nothing is installed.
        ulong luid = ResolveInterfaceLuid(tunnelAlias);
        lock (Sync)
        {
            VeldaLia.Services.SplitTunnel.SplitTunnelSublayers.Ensure();
            // Deleting the two keys and re-adding them inside one transaction makes a repeat call
            // replace the guard instead of failing on an existing key.
            InTransaction(AcquireEngineLocked(), engine =>
            {
                DeleteKeys(engine, DnsGuardKeys);
                for (int i = 0; i < DnsGuardRules.Count; i++)
                    AddFilter(engine, DnsGuardRules[i], IPAddress.None, luid, DnsGuardKeys[i]);
            });
            DnsGuardArmed = true;
        }
        ServiceDiagnostics.KillSwitchEvent($"ARM dns-guard tunnelLuid={luid}");
    }

    public static void DisableDnsGuard()
    {
        lock (Sync)
        {
            if (!DnsGuardArmed) return;
            // With no dynamic session open the guard's filters are already gone, so only the flag
            // is cleared.
            if (_dynamicEngine != nint.Zero)
                InTransaction(_dynamicEngine, engine => DeleteKeys(engine, DnsGuardKeys));
            DnsGuardArmed = false;
        }
        ServiceDiagnostics.KillSwitchEvent("DISARM dns-guard");
    }

    public static void Disable()
    {
        // Unlike CleanupStaleFilters, a failed sweep on the fresh session is rethrown to the
        // caller instead of only being logged.
        lock (Sync) { TeardownLocked(tolerateForeign: false); }
    }

    /// <summary>Startup recovery: teardown only, never arms.</summary>
    public static void CleanupStaleFilters()
    {
        // Runs the same two-stage sweep as Disable but only logs a failure of the fresh-session
        // pass. A failure to open that session still throws.
        lock (Sync) { TeardownLocked(tolerateForeign: true); }
    }

    public static bool IsArmed()
    {
        // Opens a separate non-dynamic session, so the check works without touching _dynamicEngine
        // and without holding Sync.
        uint rc = FwpmEngineOpen0(null, RPC_C_AUTHN_WINNT, nint.Zero, nint.Zero, out nint engine);
        if (rc != 0) throw new InvalidOperationException($"FwpmEngineOpen0 failed (0x{rc:X8})");
        try
        {
            // Slots 0 and 1 always hold the unconditional blocks in an armed plan. Finding either
            // key, from any session, counts as armed.
            for (int k = 0; k < 2; k++)   // the two unconditional block filters
            {
                var key = FilterKeyAt(k);
                rc = FwpmFilterGetByKey0(engine, ref key, out nint found);
                // Any nonzero status, not only not-found, is treated as absent for that key.
                if (rc == 0)
                {
                    if (found != nint.Zero) FwpmFreeMemory0(ref found);
                    return true;
                }
            }
            return false;
        }
        finally { FwpmEngineClose0(engine); }
    }

    /// <summary>Installs every permit kind (no blocks) against synthetic values to
    /// check that WFP accepts the conditions, then removes them again.</summary>
    public static IReadOnlyList<KillSwitchRule> SelfTestPermitConditions()
    {
        // Installing the test permits would involve a teardown that removes live blocks, so an
        // armed kill switch stops the test before any change.
        if (IsArmed())
            throw new InvalidOperationException("Kill switch is armed, refusing to run the interop self-test.");
        // A fixed sample endpoint and one sample control-plane address with LAN enabled produce at
        // least one filter of each kind that needs no tunnel or app path.
        var plan = BuildPlan("203.0.113.5:51820",
            new[] { IPAddress.Parse("9.9.9.9") }, allowLan: true,
            lanSubnets: ResolveOnLinkSubnets(TunnelProvider.TunnelName),
            permitApps: null, dnsResolvers: null);
        // Removing the blocks means the test never cuts traffic. Removing PermitTunnel lets it run
        // with LUID 0.
        var manifest = plan.Rules.Where(r => r.Action != KillSwitchAction.Block && r.Action != KillSwitchAction.PermitTunnel).ToList();
        lock (Sync)
        {
            TeardownLocked(tolerateForeign: true);
            try
            {
                // Builds a plan from the filtered rules so that keys are assigned from slot 0 over
                // this reduced list.
                ArmLocked(new KillSwitchPlan(plan.ServerIp, manifest), 0);
            }
            finally { TeardownLocked(tolerateForeign: true); }   // even a partial install
        }
        return manifest;
    }

    /// <summary>
    /// Installs every rule of the plan, or none of them, within one transaction on the dynamic
    /// session. The caller must hold Sync.
    /// </summary>
    static void ArmLocked(KillSwitchPlan plan, ulong tunnelLuid)
    {
        VeldaLia.Services.SplitTunnel.SplitTunnelSublayers.Ensure();
        InTransaction(AcquireEngineLocked(), engine =>
        {
            // Rule i gets FilterKeyAt(i), which is why BuildPlan's ordering and its slot cap
            // matter.
            for (int i = 0; i < plan.Rules.Count; i++)
                AddFilter(engine, plan.Rules[i], plan.ServerIp, tunnelLuid, FilterKeyAt(i));
        });
    }

    /// <summary>
    /// Runs body between begin and commit. Any exception from the body or from a failed commit
    /// aborts the transaction and is rethrown, so a partial set of adds or deletes is never left
    /// behind.
    /// </summary>
    static void InTransaction(nint engine, Action<nint> body)
    {
        // Flags 0 requests a read-write transaction.
        uint rc = FwpmTransactionBegin0(engine, 0);
        if (rc != 0) throw new InvalidOperationException($"FwpmTransactionBegin0 failed (0x{rc:X8})");
        try
        {
            body(engine);
            rc = FwpmTransactionCommit0(engine);
            if (rc != 0) throw new InvalidOperationException($"FwpmTransactionCommit0 failed (0x{rc:X8})");
        }
        catch
        {
            FwpmTransactionAbort0(engine);
            throw;
        }
    }

    /// <summary>
    /// Deletes each key in turn. Not-found is ignored, so missing or unused keys can be swept, and
    /// the first other error throws.
    /// </summary>
    static void DeleteKeys(nint engine, IEnumerable<Guid> keys)
    {
        foreach (var k in keys)
        {
            var key = k;
            uint rc = FwpmFilterDeleteByKey0(engine, ref key);
            if (rc != 0 && rc != FWP_E_FILTER_NOT_FOUND)
                throw new InvalidOperationException($"FwpmFilterDeleteByKey0 ({key}) failed (0x{rc:X8})");
        }
    }

    /// <summary>
    /// Two-stage sweep. It first clears the dynamic session, and if that fails it closes the
    /// session, which also removes its filters. It then deletes every slot key through a fresh
    /// ordinary session, reaching filters left by other sessions.
    /// </summary>
    static void TeardownLocked(bool tolerateForeign)
    {
        Exception? failure = null;
        // Sync must be held by the caller, because this reads and may reset _dynamicEngine.
        if (_dynamicEngine != nint.Zero)
        {
            try { DeleteAll(_dynamicEngine); }
            catch (Exception ex)
            {
                Logger.Warn("WFP dynamic-session teardown failed: " + ex.Message);
                CloseEngineLocked();
            }
        }
        uint rc = FwpmEngineOpen0(null, RPC_C_AUTHN_WINNT, nint.Zero, nint.Zero, out nint engine);
        if (rc != 0) throw new InvalidOperationException($"FwpmEngineOpen0 failed (0x{rc:X8})");
        try { DeleteAll(engine); }
        catch (Exception ex)
        {
            // With tolerateForeign false the error is held and rethrown only after the engine
            // handle is closed in finally.
            if (!tolerateForeign) failure = ex;
            else Logger.Warn("WFP stale-object sweep incomplete: " + ex.Message);
        }
        finally { FwpmEngineClose0(engine); }
        if (failure is not null) throw failure;
    }

    static void DeleteAll(nint engine)
    {
        // All 128 slot keys are deleted in one transaction, so either every kill-switch filter
        // reachable by this session goes or none do.
        InTransaction(engine, e => DeleteKeys(e, Enumerable.Range(0, MaxFilterSlots).Select(FilterKeyAt)));
    }

    /// <summary>
    /// Returns the cached dynamic session, or opens one. Filters added through a dynamic session
    /// are removed by WFP when that session closes.
    /// </summary>
    static nint AcquireEngineLocked()
    {
        if (_dynamicEngine != nint.Zero)
            return _dynamicEngine;
        var session = new FWPM_SESSION0 { flags = FWPM_SESSION_FLAG_DYNAMIC, txnWaitTimeoutInMSec = 0 };
        // The session struct lives in unmanaged memory only for the duration of the open call and
        // is freed afterwards.
        nint sessionPtr = Marshal.AllocHGlobal(Marshal.SizeOf<FWPM_SESSION0>());
        try
        {
            Marshal.StructureToPtr(session, sessionPtr, false);
            uint rc = FwpmEngineOpen0(null, RPC_C_AUTHN_WINNT, nint.Zero, sessionPtr, out nint engine);
            if (rc != 0) throw new InvalidOperationException($"FwpmEngineOpen0 (dynamic) failed (0x{rc:X8})");
            // Cached only after a successful open, so a failed open leaves the field at zero and
            // the next call tries again.
            _dynamicEngine = engine;
            return engine;
        }
        finally { Marshal.FreeHGlobal(sessionPtr); }
    }

    /// <summary>
    /// Errors from closing are swallowed so the handle is always reset. The next
    /// AcquireEngineLocked then opens a fresh session.
    /// </summary>
    static void CloseEngineLocked()
    {
        if (_dynamicEngine == nint.Zero)
            return;
        try { FwpmEngineClose0(_dynamicEngine); }
        catch { }
        _dynamicEngine = nint.Zero;
        DnsGuardArmed = false;   // its filters went with the session
    }

    /// <summary>
    /// Translates one rule into a WFP filter on the IPv4 or IPv6 connect layer. Every unmanaged
    /// buffer created for its conditions is tracked in allocs and freed after FwpmFilterAdd0
    /// returns, whether or not it succeeds.
    /// </summary>
    static void AddFilter(nint engine, KillSwitchRule rule, IPAddress serverIp, ulong tunnelLuid, Guid filterKey)
    {
        Guid layerKey = rule.V4 ? FWPM_LAYER_ALE_AUTH_CONNECT_V4 : FWPM_LAYER_ALE_AUTH_CONNECT_V6;
        // Block and BlockDns are the only blocking kinds, and every other action permits.
        bool permit = !(rule.Action == KillSwitchAction.Block || rule.Action == KillSwitchAction.BlockDns);
        // Within one sublayer the highest-weight matching filter decides. Permits at 14 therefore
        // win over the catch-all blocks at 0, and the DNS guard at 15 overrides every permit,
        // including PermitDns.
        byte weight = rule.Action switch
        {
            KillSwitchAction.Block => 0,
            KillSwitchAction.BlockDns => 15,
            _ => 14
        };
        var allocs = new List<nint>();
        try
        {
            // The pointers inside the condition array point into buffers listed in allocs, so they
            // must stay valid until after FwpmFilterAdd0 below.
            BuildConditions(rule, serverIp, tunnelLuid, allocs, out int count, out nint conditions);
            var filter = new FWPM_FILTER0
            {
                filterKey = filterKey,
                displayData = new FWPM_DISPLAY_DATA0 { name = "VeldaLia Kill Switch", description = rule.Action.ToString() },
                flags = 0,
                layerKey = layerKey,
                subLayerKey = SubLayerKey,
                weight = MakeUint8Value(weight),
                numFilterConditions = (uint)count,
                filterCondition = conditions,
                action = new FWPM_ACTION0 { type = permit ? FWP_ACTION_PERMIT : FWP_ACTION_BLOCK }
            };
            // A permit with no conditions would match every connection at weight 14 and override
            // both blocks, so it is rejected before it reaches WFP.
            if (permit && count == 0)
                throw new InvalidOperationException($"Refusing an unconditioned permit filter ({rule.Action})");
            // Flags 0 means no persistent or boot-time flag, so each filter lasts only as long as
            // the session that added it.
            uint rc = FwpmFilterAdd0(engine, ref filter, nint.Zero, out _);
            if (rc != 0)
                throw new InvalidOperationException($"FwpmFilterAdd0 ({rule.Action}, v4={rule.V4}) failed (0x{rc:X8})");
        }
        finally
        {
            foreach (var p in allocs)
                Marshal.FreeHGlobal(p);
        }
    }

    /// <summary>
    /// Builds the condition array for one rule and writes it into a single unmanaged block. WFP
    /// ANDs conditions on different fields and ORs conditions on the same field.
    /// </summary>
    static void BuildConditions(KillSwitchRule rule, IPAddress serverIp, ulong tunnelLuid, List<nint> allocs, out int count, out nint arrayPtr)
    {
        var conditions = new List<FWPM_FILTER_CONDITION0>();
        switch (rule.Action)
        {
            case KillSwitchAction.PermitServer:
                // The main server rule has no Ip of its own and falls back to the plan's server
                // address. Control-plane rules carry their own address.
                conditions.Add(RemoteV4Condition(rule.Ip ?? serverIp));
                break;
            case KillSwitchAction.PermitDns:
                // A resolver permit matches only that IPv4 address on remote port 53. DNS over TLS
                // to the same resolver gets no permit here.
                conditions.Add(RemoteV4Condition(rule.Ip ?? throw new InvalidOperationException("PermitDns rule without a resolver.")));
                conditions.Add(RemotePortCondition(DnsPort));
                break;
            case KillSwitchAction.BlockDns:
                // Both port conditions share one field, so they OR together. The filter matches
                // port 53 or 853, and only when the interface and loopback conditions also hold.
                conditions.Add(RemotePortCondition(DnsPort));
                conditions.Add(RemotePortCondition(DotPort));
                // Matches traffic leaving by any interface other than the tunnel. DNS sent through
                // the tunnel is therefore not blocked.
                conditions.Add(new FWPM_FILTER_CONDITION0
                {
                    fieldKey = FWPM_CONDITION_IP_LOCAL_INTERFACE,
                    matchType = FWP_MATCH_NOT_EQUAL,
                    conditionValue = MakeUint64Value(tunnelLuid, allocs)
                });
                // Excludes loopback connections, so local resolvers keep working.
                conditions.Add(new FWPM_FILTER_CONDITION0
                {
                    fieldKey = FWPM_CONDITION_FLAGS,
                    matchType = FWP_MATCH_FLAGS_NONE_SET,
                    conditionValue = MakeUint32Value(FWP_CONDITION_FLAG_IS_LOOPBACK)
                });
                break;
            case KillSwitchAction.PermitLoopback:
                conditions.Add(new FWPM_FILTER_CONDITION0
                {
                    fieldKey = FWPM_CONDITION_FLAGS,
                    matchType = FWP_MATCH_FLAGS_ALL_SET,
                    conditionValue = MakeUint32Value(FWP_CONDITION_FLAG_IS_LOOPBACK)
                });
                break;
            case KillSwitchAction.PermitTunnel:
                // Allows everything whose local interface is the tunnel, identified by its 64-bit
                // LUID.
                conditions.Add(new FWPM_FILTER_CONDITION0
                {
                    fieldKey = FWPM_CONDITION_IP_LOCAL_INTERFACE,
                    matchType = FWP_MATCH_EQUAL,
                    conditionValue = MakeUint64Value(tunnelLuid, allocs)
                });
                break;
            case KillSwitchAction.PermitLan:
            {
                // The rule's Ip holds the network address and PrefixLength holds its length. The
                // family decides whether the 32-bit or the 128-bit mask layout is used.
                var network = rule.Ip ?? throw new InvalidOperationException("PermitLan rule without a network.");
                conditions.Add(new FWPM_FILTER_CONDITION0
                {
                    fieldKey = FWPM_CONDITION_IP_REMOTE_ADDRESS,
                    matchType = FWP_MATCH_EQUAL,
                    conditionValue = rule.V4
                        ? MakeV4AddrMaskValue(network, rule.PrefixLength, allocs)
                        : MakeV6AddrMaskValue(network, rule.PrefixLength, allocs)
                });
                break;
            }
            case KillSwitchAction.PermitApp:
            {
                // A zero return means the path is missing or WFP could not resolve it. Throwing
                // here aborts the whole arm transaction.
                nint appId = BuildAppIdBlob(rule.AppPath, allocs);
                if (appId == nint.Zero)
                    throw new InvalidOperationException("Cannot resolve app id for '" + rule.AppPath + "'");
                conditions.Add(new FWPM_FILTER_CONDITION0
                {
                    fieldKey = FWPM_CONDITION_ALE_APP_ID,
                    matchType = FWP_MATCH_EQUAL,
                    conditionValue = new FWP_VALUE0 { type = FWP_BYTE_BLOB_TYPE, value = (ulong)appId }
                });
                break;
            }
            case KillSwitchAction.PermitDhcp:
                // DHCP permits require UDP and the server port, 67 for IPv4 and 547 for IPv6, and
                // apply on any interface.
                conditions.Add(new FWPM_FILTER_CONDITION0
                {
                    fieldKey = FWPM_CONDITION_IP_PROTOCOL,
                    matchType = FWP_MATCH_EQUAL,
                    conditionValue = MakeUint8Value(IPPROTO_UDP)
                });
                conditions.Add(RemotePortCondition(rule.V4 ? DhcpV4ServerPort : DhcpV6ServerPort));
                break;
            case KillSwitchAction.Block:
                break;
        }
        // Only Block produces zero conditions. AddFilter accepts that case for blocks and refuses
        // it for permits.
        count = conditions.Count;
        if (count == 0)
        {
            arrayPtr = nint.Zero;
            return;
        }
        int size = Marshal.SizeOf<FWPM_FILTER_CONDITION0>();
        // One block holds count structs back to back, each size bytes apart, as WFP's condition
        // array expects.
        arrayPtr = Marshal.AllocHGlobal(size * count);
        allocs.Add(arrayPtr);
        for (int i = 0; i < count; i++)
            Marshal.StructureToPtr(conditions[i], arrayPtr + i * size, false);
    }

    /// <summary>
    /// Resolves an executable path to WFP's app-id blob and copies it into memory tracked by
    /// allocs. The WFP-owned original is always freed in finally, so every buffer handed to the
    /// filter is released the same way.
    /// </summary>
    static nint BuildAppIdBlob(string? exePath, List<nint> allocs)
    {
        if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath))
        {
            Logger.Warn("Kill switch: app permit path missing: '" + exePath + "'");
            return nint.Zero;
        }
        // A nonzero status or a null blob is logged and reported as zero rather than thrown.
        // BuildConditions turns that into an exception.
        uint rc = FwpmGetAppIdFromFileName0(exePath, out nint blobPtr);
        if (rc != 0 || blobPtr == nint.Zero)
        {
            Logger.Warn($"Kill switch: FwpmGetAppIdFromFileName0('{exePath}') returned 0x{rc:X8}");
            return nint.Zero;
        }
        try
        {
            // The blob's data bytes are copied first, then a new blob header pointing at that copy
            // is written to its own buffer.
            var blob = Marshal.PtrToStructure<FWP_BYTE_BLOB>(blobPtr);
            var bytes = new byte[(int)blob.size];
            Marshal.Copy(blob.data, bytes, 0, bytes.Length);
            nint data = Marshal.AllocHGlobal(bytes.Length);
            allocs.Add(data);
            Marshal.Copy(bytes, 0, data, bytes.Length);
            var copy = new FWP_BYTE_BLOB { size = (uint)bytes.Length, data = data };
            nint copyPtr = Marshal.AllocHGlobal(Marshal.SizeOf<FWP_BYTE_BLOB>());
            allocs.Add(copyPtr);
            Marshal.StructureToPtr(copy, copyPtr, false);
            return copyPtr;
        }
        finally { FwpmFreeMemory0(ref blobPtr); }
    }

    /// <summary>
    /// 8-, 16- and 32-bit values are stored inline in the value field. 64-bit values are passed by
    /// pointer, which is why MakeUint64Value allocates.
    /// </summary>
    static FWP_VALUE0 MakeUint32Value(uint v) => new() { type = FWP_UINT32, value = v };

    static FWP_VALUE0 MakeUint16Value(ushort v) => new() { type = FWP_UINT16, value = v };

    static FWP_VALUE0 MakeUint8Value(byte v) => new() { type = FWP_UINT8, value = v };

    /// <summary>
    /// FWP_UINT64 conditions take a pointer to the value. The 8-byte buffer must outlive the
    /// FwpmFilterAdd0 call and is freed through allocs.
    /// </summary>
    static FWP_VALUE0 MakeUint64Value(ulong v, List<nint> allocs)
    {
        nint p = Marshal.AllocHGlobal(8);
        allocs.Add(p);
        Marshal.WriteInt64(p, (long)v);
        return new FWP_VALUE0 { type = FWP_UINT64, value = (ulong)p };
    }

    static FWPM_FILTER_CONDITION0 RemoteV4Condition(IPAddress ip) => new()
    {
        fieldKey = FWPM_CONDITION_IP_REMOTE_ADDRESS,
        matchType = FWP_MATCH_EQUAL,
        conditionValue = MakeUint32Value((uint)IPAddress.HostToNetworkOrder(BitConverter.ToInt32(ip.GetAddressBytes(), 0)))
    };

    static FWPM_FILTER_CONDITION0 RemotePortCondition(ushort port) => new()
    {
        fieldKey = FWPM_CONDITION_IP_REMOTE_PORT,
        matchType = FWP_MATCH_EQUAL,
        conditionValue = MakeUint16Value(port)
    };

    /// <summary>
    /// Writes address-and-mask as two host-order 32-bit values, with the address already masked to
    /// the prefix.
    /// </summary>
    static FWP_VALUE0 MakeV4AddrMaskValue(IPAddress network, byte prefix, List<nint> allocs)
    {
        uint addr = BinaryPrimitives.ReadUInt32BigEndian(network.GetAddressBytes());
        uint mask = prefix == 0 ? 0u : uint.MaxValue << (32 - prefix);
        nint p = Marshal.AllocHGlobal(8);
        allocs.Add(p);
        Marshal.WriteInt32(p, 0, (int)(addr & mask));
        Marshal.WriteInt32(p, 4, (int)mask);
        return new FWP_VALUE0 { type = FWP_V4_ADDR_MASK, value = (ulong)p };
    }

    static FWP_VALUE0 MakeV6AddrMaskValue(IPAddress network, byte prefix, List<nint> allocs)
    {
        byte[] bytes = network.GetAddressBytes();
        if (bytes.Length != 16)
            throw new ArgumentException($"{network} is not an IPv6 address", nameof(network));
        // 17 bytes hold the 16-byte address followed by a one-byte prefix length. The address
        // bytes are copied unmasked.
        nint p = Marshal.AllocHGlobal(17);
        allocs.Add(p);
        Marshal.Copy(bytes, 0, p, 16);
        Marshal.WriteByte(p, 16, prefix);
        return new FWP_VALUE0 { type = FWP_V6_ADDR_MASK, value = (ulong)p };
    }

    internal static List<LanSubnet> ResolveOnLinkSubnets(string tunnelAlias)
    {
        var subnets = new List<LanSubnet>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up
                    || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback
                    || string.Equals(nic.Name, tunnelAlias, StringComparison.OrdinalIgnoreCase))
                    continue;
                foreach (var uni in nic.GetIPProperties().UnicastAddresses)
                {
                    // Skips IPv6 addresses and entries with no mask or an all-zero mask.
                    if (uni.Address.AddressFamily != AddressFamily.InterNetwork || uni.IPv4Mask is null
                        || uni.IPv4Mask.Equals(IPAddress.Any))
                        continue;
                    byte prefix = MaskToPrefixLength(uni.IPv4Mask);
                    if (prefix == 0 || prefix > 32)
                        continue;
                    var subnet = new LanSubnet(MaskNetwork(uni.Address, uni.IPv4Mask), prefix);
                    // Several addresses on one subnet, or adapters sharing one, produce a single
                    // entry.
                    if (!subnets.Contains(subnet))
                        subnets.Add(subnet);
                }
            }
        }
        catch (Exception ex)
        {
            // Enumeration errors are logged, and the subnets gathered so far are still returned,
            // so arming continues with possibly fewer LAN permits.
            Logger.Warn("Kill switch: on-link subnet enumeration failed: " + ex.Message);
        }
        return subnets;
    }

    internal static List<IPAddress> ResolvePhysicalDnsServers(string tunnelAlias)
    {
        try
        {
            // Unlike the subnet scan, loopback adapters are not excluded here. Only IPv4 resolvers
            // are kept, matching the IPv4-only PermitDns rules.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                    && !string.Equals(n.Name, tunnelAlias, StringComparison.OrdinalIgnoreCase))
                .SelectMany(n => n.GetIPProperties().DnsAddresses)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                .Distinct()
                .ToList();
        }
        catch (Exception ex)
        {
            // On failure an empty list is returned, so arming proceeds without resolver permits.
            Logger.Warn("Kill switch: DNS resolver enumerate failed: " + ex.Message);
            return new List<IPAddress>();
        }
    }

    static byte MaskToPrefixLength(IPAddress mask)
    {
        byte bits = 0;
        foreach (byte b in mask.GetAddressBytes())
            bits += (byte)System.Numerics.BitOperations.PopCount(b);
        return bits;
    }

    /// <summary>
    /// Bytewise AND of address and mask. Both must have the same length, which holds here because
    /// only IPv4 masks reach it.
    /// </summary>
    static IPAddress MaskNetwork(IPAddress address, IPAddress mask)
    {
        byte[] addr = address.GetAddressBytes();
        byte[] m = mask.GetAddressBytes();
        for (int i = 0; i < addr.Length; i++)
            addr[i] &= m[i];
        return new IPAddress(addr);
    }

    /// <summary>
    /// Throws InvalidOperationException when the alias is not found. Enable catches exactly that
    /// type to fall back to LUID 0.
    /// </summary>
    internal static ulong ResolveInterfaceLuid(string alias)
    {
        if (!InterfaceInfo.TryGetLuid(alias, out ulong luid))
            throw new InvalidOperationException("Tunnel interface '" + alias + "' not found for kill-switch LUID lookup.");
        return luid;
    }

    /// <summary>
    /// The second field stands in for the native union of filter type and callout key. It stays
    /// empty for plain permit and block actions.
    /// </summary>
    struct FWPM_ACTION0
    {
        public uint type;
        public Guid filterTypeOrCalloutKey;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct FWPM_DISPLAY_DATA0
    {
        public string name;
        public string description;
    }

    /// <summary>
    /// Field order follows the native filter struct. Only the key, display data, layer, sublayer,
    /// weight, conditions and action are set, while filterId and effectiveWeight are left at zero.
    /// </summary>
    struct FWPM_FILTER0
    {
        public Guid filterKey;
        public FWPM_DISPLAY_DATA0 displayData;
        public uint flags;
        public nint providerKey;
        public FWP_BYTE_BLOB providerData;
        public Guid layerKey;
        public Guid subLayerKey;
        public FWP_VALUE0 weight;
        public uint numFilterConditions;
        public nint filterCondition;
        public FWPM_ACTION0 action;
        public ulong rawContextLow;
        public ulong rawContextHigh;
        public nint reserved;
        public ulong filterId;
        public FWP_VALUE0 effectiveWeight;
    }

    /// <summary>
    /// One condition: the field being tested, how it is compared, and the value compared against.
    /// </summary>
    struct FWPM_FILTER_CONDITION0
    {
        public Guid fieldKey;
        public uint matchType;
        public FWP_VALUE0 conditionValue;
    }

    /// <summary>
    /// Only flags and the transaction wait timeout are set. The remaining fields stay zero or null.
    /// </summary>
    struct FWPM_SESSION0
    {
        public Guid sessionKey;
        public nint displayDataName;
        public nint displayDataDescription;
        public uint flags;
        public uint txnWaitTimeoutInMSec;
        public uint processId;
        public nint sid;
        public nint username;
        public int kernelMode;
    }

    struct FWP_BYTE_BLOB
    {
        public uint size;
        public nint data;
    }

    /// <summary>
    /// The value field stands in for the native union, holding either a small integer or a pointer
    /// to unmanaged data, depending on type.
    /// </summary>
    struct FWP_VALUE0
    {
        public uint type;
        public ulong value;
    }
}
