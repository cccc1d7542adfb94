using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.ServiceProcess;

namespace VeldaLia.Services.SplitTunnel;

/// <summary>
/// The split tunnel driver as a kernel-mode service: its .sys ships in the driver folder beside
/// the service, is registered and started with sc.exe, and removed again when the feature goes off.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class SplitTunnelDriverInstaller
{
    private const string ServiceName = "VeldaLiaSplitTunnel";
    private const int ErrorServiceAlreadyRunning = 1056;
    private const int ErrorServiceDoesNotExist = 1060;
    private const int ErrorServiceNotActive = 1062;
    private const int ErrorServiceExists = 1073;

    private static string DriverPath => Path.Combine(AppContext.BaseDirectory, "driver", ServiceName + ".sys");

    public static bool IsPackagePresent => File.Exists(DriverPath);

    public static bool IsDriverLoaded
    {
        get
        {
            try
            {
                using var sc = new ServiceController(ServiceName);
                return sc.Status == ServiceControllerStatus.Running;
            }
            catch (Exception) { return false; }
        }
    }

    public static void Load()
    {
        Sc($"create {ServiceName} type= kernel start= demand binPath= \"{DriverPath}\"", ErrorServiceExists);
        Sc($"start {ServiceName}", ErrorServiceAlreadyRunning);
    }

    public static void Uninstall()
    {
        Sc($"stop {ServiceName}", ErrorServiceNotActive, ErrorServiceDoesNotExist);
        Sc($"delete {ServiceName}", ErrorServiceDoesNotExist);
    }

    /// <summary>Runs sc.exe; an exit code other than 0 or the tolerated ones throws it as a Win32 error.</summary>
    private static void Sc(string args, params int[] tolerated)
    {
        using var p = Process.Start(new ProcessStartInfo("sc.exe", args)
        {
            CreateNoWindow = true, UseShellExecute = false,
            RedirectStandardOutput = true, RedirectStandardError = true,
        }) ?? throw new InvalidOperationException("sc.exe did not start.");
        var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0 && !tolerated.Contains(p.ExitCode))
            throw new Win32Exception(p.ExitCode, $"sc.exe {args.Split(' ')[0]} failed: {output.Trim()}");
    }
}
