/*
 * Sets up and tears down the WFP objects the split tunnel driver is initialized with. Ensure opens
 * an engine session, adds one persistent provider, then the baseline and DNS sublayers that
 * reference it, and closes the session. Remove deletes the two sublayers before the provider,
 * under the same session pattern. Both methods hold one lock and share the _ensured flag, so
 * repeat Ensure calls skip all engine work until Remove runs. Already-exists, not-found and in-use
 * results count as success, so a rerun or a partial earlier run is not an error. Any other failure
 * throws when adding but is only logged when deleting.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace VeldaLia.Services.SplitTunnel;

/// <summary>
/// Baseline and DNS WFP sublayers handed to the split tunnel driver, registered under
/// the service's own provider. Provider and sublayers are persistent and are added
/// through a short-lived engine session.
///
/// Weights: 65535 for baseline, 65534 for DNS.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class SplitTunnelSublayers
{
    private const uint RPC_C_AUTHN_WINNT = 10;
    private const uint FWPM_PROVIDER_FLAG_PERSISTENT = 1;
    private const uint FWPM_SUBLAYER_FLAG_PERSISTENT = 1;
    private const uint FWP_E_PROVIDER_NOT_FOUND = 0x80320005;
    private const uint FWP_E_SUBLAYER_NOT_FOUND = 0x80320007;
    private const uint FWP_E_ALREADY_EXISTS = 0x80320009;
    private const uint FWP_E_IN_USE = 0x8032000A;

    /// <summary>Key of the baseline permit sublayer (weight 65535).</summary>
    public static Guid Baseline { get; } = new("8b3c5a21-7e4d-49a2-9f10-2c6b5e0a1d77");

    /// <summary>Key of the DNS permit sublayer (weight 65534).</summary>
    public static Guid Dns { get; } = new("4d1f9a0e-2c73-4b58-8e61-1c7a5b93f204");

    private static readonly Guid ProviderKey = new("6f2b81c4-9d35-4a17-b0e8-53c9a1d47f62");

    private static readonly object Sync = new();
    /// <summary>
    /// Set only after the provider and both sublayers are added, so a throw in any add leaves it
    /// false and the next Ensure retries the whole sequence. The adds tolerate objects that already
    /// exist, so the retry succeeds.
    /// </summary>
    private static bool _ensured;

    /// <summary>Add the provider and both sublayers. Idempotent.</summary>
    public static void Ensure()
    {
        lock (Sync)
        {
            if (_ensured) return;
            var openResult = FwpmEngineOpen0(null, RPC_C_AUTHN_WINNT, IntPtr.Zero, IntPtr.Zero, out var engine);
            if (openResult != 0)
                throw new InvalidOperationException($"FwpmEngineOpen0 failed (0x{openResult:X8})");
            try
            {
                // The provider goes first because each sublayer names it through its providerKey
                // field.
                AddProvider(engine);
                AddSubLayer(engine, Baseline, "VeldaLia", 65535);
                AddSubLayer(engine, Dns, "VeldaLia DNS", 65534);
                _ensured = true;
            }
            finally { FwpmEngineClose0(engine); }
        }
    }

    /// <summary>Remove both sublayers and the provider. Idempotent; absences are not errors.</summary>
    public static void Remove()
    {
        lock (Sync)
        {
            var openResult = FwpmEngineOpen0(null, RPC_C_AUTHN_WINNT, IntPtr.Zero, IntPtr.Zero, out var engine);
            if (openResult != 0)
                throw new InvalidOperationException($"FwpmEngineOpen0 failed (0x{openResult:X8})");
            try
            {
                // The sublayers reference the provider, so they are deleted before it. An in-use
                // result leaves that object in place without a warning.
                DeleteSubLayer(engine, Dns);
                DeleteSubLayer(engine, Baseline);
                var providerKey = ProviderKey;
                var result = FwpmProviderDeleteByKey0(engine, ref providerKey);
                if (result != 0 && result != FWP_E_PROVIDER_NOT_FOUND && result != FWP_E_IN_USE)
                    Logger.Warn($"Split tunnel: FwpmProviderDeleteByKey0 failed (0x{result:X8})");
            }
            finally
            {
                FwpmEngineClose0(engine);
                // Cleared in the finally so the next Ensure redoes the adds even if a delete only
                // logged a warning. If the engine open throws above, this line never runs and the
                // flag keeps its value.
                _ensured = false;
            }
        }
    }

    private static void AddProvider(IntPtr engine)
    {
        var provider = new FWPM_PROVIDER0
        {
            providerKey = ProviderKey,
            displayData = new FWPM_DISPLAY_DATA0 { name = "VeldaLia", description = "VeldaLia kill switch and split tunnel objects" },
            flags = FWPM_PROVIDER_FLAG_PERSISTENT,
        };
        var result = FwpmProviderAdd0(engine, ref provider, IntPtr.Zero);
        // A persistent provider outlives the session and reboots, so on later runs it is usually
        // already present and that result is accepted.
        if (result != 0 && result != FWP_E_ALREADY_EXISTS)
            throw new InvalidOperationException($"FwpmProviderAdd0 failed (0x{result:X8})");
    }

    private static void AddSubLayer(IntPtr engine, Guid key, string name, ushort weight)
    {
        // FWPM takes the provider key as a pointer in this struct; it is read during the
        // call only, so the allocation is released immediately afterwards.
        var subLayer = new FWPM_SUBLAYER0
        {
            subLayerKey = key,
            displayData = new FWPM_DISPLAY_DATA0 { name = name, description = name + " sublayer" },
            flags = FWPM_SUBLAYER_FLAG_PERSISTENT,
            providerKey = ProviderKeyPointer(),
            weight = weight,
        };
        try
        {
            var result = FwpmSubLayerAdd0(engine, ref subLayer, IntPtr.Zero);
            if (result != 0 && result != FWP_E_ALREADY_EXISTS)
                throw new InvalidOperationException($"FwpmSubLayerAdd0 ({name}) failed (0x{result:X8})");
        }
        finally
        {
            // Frees the pointer from ProviderKeyPointer whether the add succeeded or threw, so
            // each AddSubLayer call releases its own allocation.
            Marshal.FreeHGlobal(subLayer.providerKey);
        }
    }

    private static void DeleteSubLayer(IntPtr engine, Guid key)
    {
        var result = FwpmSubLayerDeleteByKey0(engine, ref key);
        if (result != 0 && result != FWP_E_SUBLAYER_NOT_FOUND && result != FWP_E_IN_USE)
            Logger.Warn($"Split tunnel: FwpmSubLayerDeleteByKey0 failed (0x{result:X8})");
    }

    /// <summary>
    /// 16 bytes is the size of a Guid. The caller owns the returned unmanaged block and must
    /// release it with FreeHGlobal.
    /// </summary>
    private static IntPtr ProviderKeyPointer()
    {
        var pointer = Marshal.AllocHGlobal(16);
        Marshal.StructureToPtr(ProviderKey, pointer, false);
        return pointer;
    }

    [DllImport("fwpuclnt.dll")]
    private static extern uint FwpmEngineOpen0(string? serverName, uint authnService, IntPtr authIdentity, IntPtr session, out IntPtr engineHandle);

    [DllImport("fwpuclnt.dll")]
    private static extern uint FwpmEngineClose0(IntPtr engineHandle);

    [DllImport("fwpuclnt.dll")]
    private static extern uint FwpmProviderAdd0(IntPtr engineHandle, ref FWPM_PROVIDER0 provider, IntPtr sd);

    [DllImport("fwpuclnt.dll")]
    private static extern uint FwpmProviderDeleteByKey0(IntPtr engineHandle, ref Guid key);

    [DllImport("fwpuclnt.dll")]
    private static extern uint FwpmSubLayerAdd0(IntPtr engineHandle, ref FWPM_SUBLAYER0 subLayer, IntPtr sd);

    [DllImport("fwpuclnt.dll")]
    private static extern uint FwpmSubLayerDeleteByKey0(IntPtr engineHandle, ref Guid key);

    /// <summary>
    /// With CharSet.Unicode, both string fields marshal as wide-character string pointers in the
    /// native display data.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FWPM_DISPLAY_DATA0
    {
        public string name;
        public string description;
    }

    /// <summary>
    /// Fields follow the native struct order. providerData and serviceName stay zeroed, which
    /// passes an empty blob and no service name.
    /// </summary>
    private struct FWPM_PROVIDER0
    {
        public Guid providerKey;
        public FWPM_DISPLAY_DATA0 displayData;
        public uint flags;
        public FWP_BYTE_BLOB providerData;
        public IntPtr serviceName;
    }

    /// <summary>
    /// providerKey is a pointer here, not an inline Guid as in the provider struct, which is why
    /// AddSubLayer has to allocate and free it.
    /// </summary>
    private struct FWPM_SUBLAYER0
    {
        public Guid subLayerKey;
        public FWPM_DISPLAY_DATA0 displayData;
        public uint flags;
        public IntPtr providerKey;
        public FWP_BYTE_BLOB providerData;
        public ushort weight;
    }

    private struct FWP_BYTE_BLOB
    {
        public uint size;
        public IntPtr data;
    }
}
