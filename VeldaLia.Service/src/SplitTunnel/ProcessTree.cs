/*
 * Lists every running process from a Toolhelp snapshot and pairs each process ID and parent ID
 * with its image path in native device form. Snapshot walks the snapshot with Process32FirstW and
 * then Process32NextW. For each entry, ImagePath opens the process with limited query rights and
 * asks QueryFullProcessImageNameW for the native name. A process that can't be opened or queried
 * gets an empty path instead of failing the whole list.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace VeldaLia.Services.SplitTunnel;

/// <summary>One running process as the driver is told of it; DevicePath is "" when the image can't be read.</summary>
public record ProcessTreeEntry(ulong ProcessId, ulong ParentProcessId, string DevicePath);

/// <summary>
/// A snapshot of every running process with its parent and its image's device path
/// (\Device\HarddiskVolumeN\...), the form the driver matches.
/// </summary>
[SupportedOSPlatform("windows")]
internal static unsafe class ProcessTree
{
    /// <summary>
    /// TH32CS_SNAPPROCESS: the snapshot lists processes, not threads, heaps or modules.
    /// </summary>
    private const uint Th32csSnapProcess = 0x00000002;
    private const uint ProcessQueryLimitedInformation = 0x1000;
    /// <summary>
    /// PROCESS_NAME_NATIVE makes the name come back in \Device\HarddiskVolumeN\... form, not as a
    /// drive-letter path.
    /// </summary>
    private const uint ProcessNameNative = 1;

    public static IReadOnlyList<ProcessTreeEntry> Snapshot()
    {
        var result = new List<ProcessTreeEntry>();
        using var snapshot = CreateToolhelp32Snapshot(Th32csSnapProcess, 0);
        if (snapshot.IsInvalid)
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastPInvokeError(), "Process snapshot failed");
        // Size must hold the struct's marshalled size before the first call, or Process32FirstW
        // rejects the buffer; the same entry is refilled on each step.
        var entry = new ProcessEntry32 { Size = (uint)Marshal.SizeOf<ProcessEntry32>() };
        // The loop ends when either call returns false, which is also how an empty or exhausted
        // snapshot ends; a process that exits after the snapshot is still listed, and its path
        // lookup may come back empty.
        for (var more = Process32FirstW(snapshot, ref entry); more; more = Process32NextW(snapshot, ref entry))
            result.Add(new ProcessTreeEntry(entry.ProcessId, entry.ParentProcessId, ImagePath(entry.ProcessId)));
        return result;
    }

    private static string ImagePath(uint processId)
    {
        using var process = OpenProcess(ProcessQueryLimitedInformation, false, processId);
        // Opening fails for processes this account may not query and for IDs whose process has
        // already exited; both yield an empty path.
        if (process.IsInvalid)
            return "";
        // 32768 chars holds the longest Windows path, 32767 characters, plus its terminator; size
        // goes in as that capacity and comes back as the characters written, without the
        // terminator.
        var buffer = new char[32768];
        var size = (uint)buffer.Length;
        fixed (char* p = buffer)
            return QueryFullProcessImageNameW(process, ProcessNameNative, p, ref size) ? new string(p, 0, (int)size) : "";
    }

    /// <summary>
    /// Sequential Unicode layout of PROCESSENTRY32W; DefaultHeapId is pointer-sized, so the
    /// struct's size differs between 32- and 64-bit processes, which Marshal.SizeOf accounts for.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry32
    {
        public uint Size;
        public uint Usage;
        public uint ProcessId;
        public nuint DefaultHeapId;
        public uint ModuleId;
        public uint Threads;
        public uint ParentProcessId;
        public int PriorityClassBase;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string ExeFile;
    }

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    private static extern Kernel32Handle CreateToolhelp32Snapshot(uint flags, uint processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
    private static extern bool Process32FirstW(Kernel32Handle snapshot, ref ProcessEntry32 entry);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
    private static extern bool Process32NextW(Kernel32Handle snapshot, ref ProcessEntry32 entry);

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    private static extern Kernel32Handle OpenProcess(uint desiredAccess, bool inheritHandle, uint processId);

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    private static extern bool QueryFullProcessImageNameW(Kernel32Handle process, uint flags, char* exeName, ref uint size);
}
