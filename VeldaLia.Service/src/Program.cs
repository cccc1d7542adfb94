using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace VeldaLia.Services;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        // The client's Collect diagnostics button starts the service's exe elevated with this flag.
        if (args.Contains("--collect-diagnostics"))
        {
            Console.WriteLine(await DiagnosticsCollector.CollectAsync(DateTime.Now).ConfigureAwait(false));
            return 0;
        }

        if (OperatingSystem.IsWindows() && !Environment.UserInteractive)
        {
            ServiceBase.Run(new VeldaLiaService());
            return 0;
        }

        // Started from a console: serve until Ctrl+C or a termination signal.
        var stop = new TaskCompletionSource();
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.TrySetResult(); });
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.TrySetResult(); });
        var host = new ServiceHost();
        host.Start();
        Console.WriteLine($"{VeldaLiaService.Name} running in the console; Ctrl+C stops it.");
        await stop.Task.ConfigureAwait(false);
        host.Stop();
        return 0;
    }
}
