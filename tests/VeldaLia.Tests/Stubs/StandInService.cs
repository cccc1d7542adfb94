using System.Diagnostics;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using VeldaLia.Models;
using VeldaLia.Services;

namespace VeldaLia.Tests.Stubs;

/// <summary>
/// The service (VeldaLia.Service.dll beside the tests) running as its own process on the stand-ins
/// of stubs/, with the API stand-in it talks to, all in one state folder of their own.
/// </summary>
public sealed class StandInService : IDisposable
{
    public string StateDir { get; } = Path.Combine(Path.GetTempPath(), "veldalia-stubs-" + Guid.NewGuid().ToString("N")[..8]);
    public string ApiUrl { get; }
    private readonly string _root;
    private readonly Process _api;
    private readonly Process _service;
    private readonly HttpClient _http = new();

    public StandInService()
    {
        _root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(_root, "VeldaLia.slnx")))
            _root = Path.GetDirectoryName(_root) ?? throw new InvalidOperationException("No VeldaLia.slnx above the tests.");
        Directory.CreateDirectory(StateDir);
        _api = Start("python3", Path.Combine(_root, "stubs", "api", "api.py"));
        ApiUrl = _api.StandardOutput.ReadLine() ?? throw new InvalidOperationException("The API stand-in did not start.");
        _service = Start("dotnet", Path.Combine(AppContext.BaseDirectory, "VeldaLia.Service.dll"));
        // The service says so once its pipe is served.
        while (_service.StandardOutput.ReadLine() is { } line && !line.Contains("running"))
        {
        }
    }

    private Process Start(string file, string arg)
    {
        var psi = new ProcessStartInfo(file, arg) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        psi.Environment["VELDALIA_STUB_DIR"] = StateDir;
        psi.Environment["VELDALIA_API_URL"] = ApiUrl;
        psi.Environment["PATH"] = Path.Combine(_root, "stubs", "tools") + ":" + Environment.GetEnvironmentVariable("PATH");
        var p = Process.Start(psi)!;
        p.ErrorDataReceived += (_, _) => { };
        p.BeginErrorReadLine();
        return p;
    }

    /// <summary>Opens an API session and builds its tunnel config the way the client does.</summary>
    public async Task<(ConnectResponse Session, string Config)> OpenSessionAsync(string device)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, ApiUrl + "/api/v1/connect")
        {
            Content = JsonContent.Create(new { device_id = device })
        };
        request.Headers.Add("Authorization", "Bearer test-account");
        using var reply = await _http.SendAsync(request);
        var session = (await reply.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<ConnectResponse>())!;
        return (session, WireGuardConfig.SingleHop(Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), session));
    }

    /// <summary>A stand-in's view of what it holds (wfp.txt, splittunnel.txt); empty when none.</summary>
    public string[] Read(string file)
    {
        var path = Path.Combine(StateDir, file);
        return File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>();
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int signal);

    public void Dispose()
    {
        // SIGTERM: the service stops the way it does from a console, tearing its session down.
        kill(_service.Id, 15);
        if (!_service.WaitForExit(15000)) _service.Kill(true);
        if (File.Exists(Path.Combine(StateDir, "tunnel-VeldaLia")))
            Start("wireguard.exe", "/uninstalltunnelservice VeldaLia").WaitForExit(10000);
        _api.Kill();
        _api.WaitForExit();
        _http.Dispose();
        Directory.Delete(StateDir, true);
    }
}
