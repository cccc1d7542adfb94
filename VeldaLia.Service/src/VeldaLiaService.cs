using System.Runtime.Versioning;
using System.ServiceProcess;

namespace VeldaLia.Services;

/// <summary>The Windows service VeldaLiaService around the service's start and stop.</summary>
[SupportedOSPlatform("windows")]
internal sealed class VeldaLiaService : ServiceBase
{
    public const string Name = "VeldaLiaService";

    private readonly ServiceHost _host = new();

    public VeldaLiaService()
    {
        ServiceName = Name;
        CanStop = true;
        CanShutdown = true;
    }

    protected override void OnStart(string[] args) => _host.Start();

    protected override void OnStop() => _host.Stop();

    protected override void OnShutdown() => _host.Stop();
}

/// <summary>What the service does at start and stop, as a Windows service or in a console.</summary>
[SupportedOSPlatform("windows")]
internal sealed class ServiceHost
{
    private TunnelSession? _session;
    private PipeServer? _pipe;

    public void Start()
    {
        ServiceDiagnostics.EnsureLogDirectory();
        // Startup recovery: filters a crashed run left behind go before anything else.
        try { KillSwitchWfp.CleanupStaleFilters(); }
        catch (Exception ex) { Logger.Error("Kill switch startup cleanup failed", ex); }
        _session = new TunnelSession();
        _pipe = new PipeServer(_session);
        _pipe.Start();
        Logger.Info($"Service started, serving the pipe \"{PipeServer.PipeName}\"");
    }

    public void Stop()
    {
        var pipe = Interlocked.Exchange(ref _pipe, null);
        var session = Interlocked.Exchange(ref _session, null);
        pipe?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        session?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        Logger.Info("Service stopped");
    }
}
