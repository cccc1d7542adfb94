// The open handle to the split tunnel driver's device. Each method sends one
// request with SplitTunnelInterop's code and layout, on an overlapped handle so
// a blocking DequeueEvent can be cancelled.
//
// kernel32.dll imports of the split tunnel code (this file, ProcessTree.cs, DevicePath.cs):
//   CreateFileW, DeviceIoControl, GetOverlappedResult, CancelIoEx, CloseHandle,
//   CreateToolhelp32Snapshot, Process32FirstW, Process32NextW, OpenProcess,
//   QueryFullProcessImageNameW, QueryDosDeviceW

using System.Buffers.Binary;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace VeldaLia.Services.SplitTunnel;

/// <summary>
/// Owns the device handle for its lifetime; Dispose closes it, and a call made after that throws
/// ObjectDisposedException when the closed SafeHandle is marshalled.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed unsafe class SplitTunnelDevice : IDisposable
{
    private const uint GenericRead = 0x80000000;
    private const uint GenericWrite = 0x40000000;
    private const uint OpenExisting = 3;
    private const uint FileFlagOverlapped = 0x40000000;
    /// <summary>
    /// ERROR_IO_PENDING: on an overlapped handle, DeviceIoControl reports a request that is still
    /// running this way, not as a failure.
    /// </summary>
    private const int ErrorIoPending = 997;
    /// <summary>
    /// ERROR_OPERATION_ABORTED: what GetOverlappedResult reports for a request ended by CancelIoEx.
    /// </summary>
    private const int ErrorOperationAborted = 995;
    /// <summary>An event carries at most one path of 32767 UTF-16 characters after its headers.</summary>
    private const int EventBufferSize = 16 + 14 + 32767 * 2;

    private readonly Kernel32Handle _handle;

    private SplitTunnelDevice(Kernel32Handle handle) => _handle = handle;

    public static SplitTunnelDevice Open()
    {
        // No sharing, no security attributes and no template; the overlapped flag lets Send wait
        // on an event and cancel, and it means every request on this handle must pass an
        // OVERLAPPED.
        var handle = CreateFileW(SplitTunnelInterop.DeviceSymbolicName, GenericRead | GenericWrite, 0, nint.Zero,
            OpenExisting, FileFlagOverlapped, nint.Zero);
        if (handle.IsInvalid)
            throw new Win32Exception(Marshal.GetLastPInvokeError(), "Cannot open the split tunnel device");
        return new SplitTunnelDevice(handle);
    }

    public SplitTunnelState GetState()
    {
        // The reply has eight bytes of room, but only the first four, read little-endian, are the
        // state; a shorter reply throws instead of yielding a default state.
        var reply = Send(SplitTunnelInterop.GetState, null, 8);
        if (reply.Length < 4)
            throw new InvalidOperationException("Split tunnel driver returned no state.");
        return (SplitTunnelState)BinaryPrimitives.ReadUInt32LittleEndian(reply);
    }

    public void Initialize(Guid baseline, Guid dns) =>
        Send(SplitTunnelInterop.Initialize, SplitTunnelInterop.SerializeSubLayerGuids(baseline, dns), 0);

    public void RegisterProcesses(IReadOnlyList<ProcessTreeEntry> processes) =>
        Send(SplitTunnelInterop.RegisterProcesses, SplitTunnelInterop.SerializeProcessTree(processes), 0);

    public void SetConfiguration(List<string> devicePaths) =>
        Send(SplitTunnelInterop.SetConfiguration, SplitTunnelInterop.SerializeConfiguration(devicePaths), 0);

    public void RegisterAddresses(SplitTunnelAddresses addresses) =>
        Send(SplitTunnelInterop.RegisterIpAddresses, SplitTunnelInterop.SerializeAddresses(addresses), 0);

    public void ClearConfiguration() => Send(SplitTunnelInterop.ClearConfiguration, null, 0);

    public void Reset() => Send(SplitTunnelInterop.Reset, null, 0);

    /// <summary>Blocks until the driver has an event; null when its payload is not one the service knows.</summary>
    public SplitTunnelEvent? DequeueEvent(CancellationToken ct) =>
        SplitTunnelInterop.DeserializeEvent(Send(SplitTunnelInterop.DequeueEvent, null, EventBufferSize, ct));

    /// <summary>
    /// Issues one IOCTL and returns the bytes the driver wrote, trimmed to the returned count, so
    /// an output size of 0 returns an empty array; with the default token the wait ends only on
    /// completion.
    /// </summary>
    private byte[] Send(uint code, byte[]? input, int outputSize, CancellationToken ct = default)
    {
        var output = new byte[outputSize];
        using var done = new ManualResetEvent(false);
        // The OVERLAPPED lives in this stack frame and its event in done; both must outlive the
        // request, which the wait below ensures before the method returns.
        var overlapped = new NativeOverlapped { EventHandle = done.SafeWaitHandle.DangerousGetHandle() };
        // fixed on a null or empty array yields a null pointer, so a request without input or
        // output passes null with length 0.
        fixed (byte* inPtr = input)
        fixed (byte* outPtr = output)
        {
            // A true return means the request finished at once, and returned already holds the
            // byte count.
            if (!DeviceIoControl(_handle, code, inPtr, (uint)(input?.Length ?? 0), outPtr, (uint)outputSize,
                    out var returned, &overlapped))
            {
                var error = Marshal.GetLastPInvokeError();
                if (error != ErrorIoPending)
                    throw new Win32Exception(error);
                // The buffers stay pinned until the request has completed, cancelled or not.
                if (WaitHandle.WaitAny(new[] { done, ct.WaitHandle }) == 1)
                    CancelIoEx(_handle, &overlapped);
                // Waiting with true blocks until the driver has completed or aborted the request,
                // so after a cancel the pinned buffers, the OVERLAPPED and done stay alive while
                // the driver can still write to them; a request that finished before the cancel
                // took hold succeeds here, and its output is returned.
                if (!GetOverlappedResult(_handle, &overlapped, out returned, true))
                {
                    error = Marshal.GetLastPInvokeError();
                    // Only an abort seen while this token is cancelled becomes
                    // OperationCanceledException; an abort from any other cause stays a
                    // Win32Exception.
                    if (error == ErrorOperationAborted && ct.IsCancellationRequested)
                        throw new OperationCanceledException(ct);
                    throw new Win32Exception(error);
                }
            }
            // Copying out drops the unused tail, so a DequeueEvent reply is as long as the event,
            // not EventBufferSize.
            return output.AsSpan(0, (int)returned).ToArray();
        }
    }

    public void Dispose() => _handle.Dispose();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
    private static extern Kernel32Handle CreateFileW(string fileName, uint desiredAccess, uint shareMode,
        nint securityAttributes, uint creationDisposition, uint flagsAndAttributes, nint templateFile);

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    private static extern bool DeviceIoControl(Kernel32Handle device, uint ioControlCode, byte* inBuffer,
        uint inBufferSize, byte* outBuffer, uint outBufferSize, out uint bytesReturned, NativeOverlapped* overlapped);

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    private static extern bool GetOverlappedResult(Kernel32Handle file, NativeOverlapped* overlapped,
        out uint bytesTransferred, bool wait);

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    private static extern bool CancelIoEx(Kernel32Handle file, NativeOverlapped* overlapped);
}

/// <summary>A kernel32 handle, closed with CloseHandle.</summary>
[SupportedOSPlatform("windows")]
internal sealed class Kernel32Handle : SafeHandleZeroOrMinusOneIsInvalid
{
    /// <summary>
    /// The parameterless constructor lets the P/Invoke marshaller create the handle for a returned
    /// HANDLE; true marks it owned, so ReleaseHandle runs once when the handle is disposed or
    /// finalized.
    /// </summary>
    public Kernel32Handle() : base(true) { }

    /// <summary>
    /// The base class treats 0 and -1 as invalid, so INVALID_HANDLE_VALUE from CreateFileW or
    /// CreateToolhelp32Snapshot and NULL from OpenProcess never reach CloseHandle.
    /// </summary>
    protected override bool ReleaseHandle() => CloseHandle(handle);

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    private static extern bool CloseHandle(nint handle);
}
