using System.Diagnostics;
using VeldaLia.Services;
using Xunit;

namespace VeldaLia.Tests.Stubs;

/// <summary>The client's IpcTunnelController against the service running here on the stand-ins.</summary>
[Collection("pipe")]
public sealed class ServiceOnStandInsTests : IClassFixture<StandInService>
{
    private readonly StandInService _host;

    public ServiceOnStandInsTests(StandInService host) => _host = host;

    private async Task<IpcTunnelController> ConnectAsync(bool killSwitch = false, string device = "pc-1")
    {
        var (session, config) = await _host.OpenSessionAsync(device);
        var tunnel = new IpcTunnelController { ConnectionId = session.ConnectionId, ControlToken = session.ControlToken };
        await tunnel.StartAsync(config, session.ServerEndpoint, killSwitch);
        return tunnel;
    }

    private int Filters(string action) => _host.Read("wfp.txt").Count(l => l.StartsWith("filter ") && l.EndsWith(" " + action));

    [Fact]
    public async Task KillSwitch_IsArmedByConnect_AndStaysAfterADisconnectThatDoesNotReleaseIt()
    {
        using var tunnel = await ConnectAsync(killSwitch: true);
        Assert.True(tunnel.IsRunning);
        Assert.True(tunnel.KillSwitchActive);
        Assert.Equal(2, Filters("Block"));
        Assert.Equal(2, Filters("PermitTunnel"));   // armed again once the adapter was up

        await tunnel.StopAsync(releaseKillSwitch: false);
        Assert.False(tunnel.IsRunning);
        Assert.True(tunnel.KillSwitchActive);
        Assert.Equal(2, Filters("Block"));

        await tunnel.StopAsync(releaseKillSwitch: true);
        Assert.False(tunnel.KillSwitchActive);
        Assert.Equal(0, Filters("Block"));
    }

    [Fact]
    public async Task AKillSwitchReArmThatFails_KeepsTheDnsGuard_AndTheClientIsTold()
    {
        var (session, config) = await _host.OpenSessionAsync("pc-1");
        using var tunnel = new IpcTunnelController { ConnectionId = session.ConnectionId, ControlToken = session.ControlToken };
        // Only routes of the tunnel's own network, its DNS server among them: the guard holds DNS to the tunnel.
        await tunnel.StartAsync(config.Replace("0.0.0.0/0, ::/0", "10.66.0.0/16"), session.ServerEndpoint, killSwitch: true);
        try
        {
            Assert.Equal(2, Filters("BlockDns"));
            // An app that isn't there fails both arming attempts, the second on a new WFP session, and the client is told.
            await Assert.ThrowsAsync<TunnelException>(() => tunnel.SetSplitTunnelAppsAsync(new[] { @"C:\missing\app.exe" }, enabled: true));
            Assert.Equal(2, Filters("BlockDns"));
        }
        finally { await tunnel.StopAsync(releaseKillSwitch: true); }
    }

    [Fact]
    public async Task SplitTunnelApps_ReachTheDriver_WhichSplitsTheirRunningProcess()
    {
        using var app = Process.Start("sleep", "60");
        var image = new FileInfo($"/proc/{app.Id}/exe").LinkTarget!;
        var (session, config) = await _host.OpenSessionAsync("pc-1");
        using var tunnel = new IpcTunnelController
        {
            ConnectionId = session.ConnectionId, ControlToken = session.ControlToken,
            SplitTunnelApps = new[] { "C:" + image.Replace('/', '\\') }, SplitTunnelAppsEnabled = true,
        };
        try
        {
            Assert.True((await tunnel.GetStatusAsync()).SplitTunnelAvailable);   // the driver package is here
            await tunnel.StartAsync(config, session.ServerEndpoint);
            var device = _host.Read("splittunnel.txt");
            Assert.Contains("state=4", device);   // engaged
            Assert.Contains(@"config=\Device\HarddiskVolume1" + image.Replace('/', '\\'), device);
            Assert.Contains(device, l => l.StartsWith($"split_pid={app.Id} "));

            await tunnel.SetSplitTunnelAppsAsync(tunnel.SplitTunnelApps, enabled: false);
            Assert.DoesNotContain(_host.Read("splittunnel.txt"), l => l.StartsWith("config="));
        }
        finally
        {
            await tunnel.StopAsync();
            app.Kill();
        }
    }

    [Fact]
    public async Task HandshakeAgeAndAddress_ComeFromTheTunnel()
    {
        using var tunnel = await ConnectAsync();
        try
        {
            Assert.Equal(_host.Read("tunnel-VeldaLia").Single(l => l.StartsWith("address="))[8..].Split('/')[0], tunnel.TunnelAddress);
            int? age = null;
            for (var i = 0; i < 50 && age is null; i++, await Task.Delay(100))
                age = await tunnel.GetNewestHandshakeAgeSecondsAsync();
            Assert.InRange(age!.Value, 0, 10);
        }
        finally { await tunnel.StopAsync(); }
    }

    [Fact]
    public async Task Connect_Refusals_AreTheServicesOwn()
    {
        using var first = new IpcTunnelController();
        using var second = new IpcTunnelController();
        var (_, config) = await _host.OpenSessionAsync("pc-1");
        var empty = await Assert.ThrowsAsync<TunnelException>(() => first.StartAsync("  "));
        Assert.Equal("No tunnel configuration was sent.", empty.Message);

        var results = await Task.WhenAll(first.StartAsync(config), second.StartAsync(config))
            .ContinueWith(t => t.Exception?.InnerExceptions.Select(e => e.Message).ToList() ?? new List<string>());
        Assert.Equal(new[] { "A connect is already in progress." }, results);
        await first.StopAsync();
    }

    /// <summary>A live tunnel process of the service's config (a zombie's cmdline is empty).</summary>
    private static bool TunnelProcessLives() => Directory.GetDirectories("/proc").Any(d =>
    {
        try { return File.ReadAllText(d + "/cmdline").Contains("/tunnelservice\0" + TunnelProvider.ConfigPath); }
        catch (IOException) { return false; }
    });

    [Fact]
    public async Task ACancelledConnect_LeavesNoTunnel_AndTheNextConnectWorks()
    {
        var (session, config) = await _host.OpenSessionAsync("pc-1");
        using var tunnel = new IpcTunnelController();
        var connecting = tunnel.StartAsync(config, session.ServerEndpoint);
        for (var i = 0; i < 1000 && !TunnelProcessLives(); i++)
            await Task.Delay(1);   // cancelled while wireguard.exe waits for the tunnel it started
        await tunnel.CancelConnectAsync();
        await connecting.ContinueWith(_ => { });
        for (var i = 0; i < 30 && TunnelProcessLives(); i++)
            await Task.Delay(100);
        Assert.False(TunnelProcessLives());

        await tunnel.StartAsync(config, session.ServerEndpoint);
        Assert.True(tunnel.IsRunning);
        await tunnel.StopAsync();
    }

    [Fact]
    public async Task ASwitchGuard_EndsWithTheConnect_ThatAsksForNoKillSwitch()
    {
        var (session, config) = await _host.OpenSessionAsync("pc-1");
        using var tunnel = new IpcTunnelController();
        await tunnel.ArmSwitchGuardAsync(session.ServerEndpoint, null!, allowLan: false);
        Assert.True(tunnel.KillSwitchActive);
        try
        {
            await tunnel.StartAsync(config, session.ServerEndpoint, killSwitch: false);
            Assert.False(tunnel.KillSwitchActive);
            Assert.Equal(0, Filters("Block"));
        }
        finally { await tunnel.StopAsync(); }
    }

    [Fact]
    public async Task ATunnelThatWentAway_IsReportedDown_AndTheClientToldItDied()
    {
        using var tunnel = await ConnectAsync();
        var died = false;
        tunnel.TunnelDied += () => died = true;
        Process.GetProcessById(int.Parse(_host.Read("tunnel-VeldaLia").Single(l => l.StartsWith("pid="))[4..])).Kill();
        try
        {
            for (var i = 0; i < 50 && !died; i++, await Task.Delay(100))
                await tunnel.GetStatusAsync();
            Assert.True(died);
            Assert.False(tunnel.IsRunning);
        }
        finally { await tunnel.StopAsync(); }
    }

    /// <summary>The keepalive's first heartbeat goes out two minutes after the connect.</summary>
    [Fact]
    public async Task HeartbeatRefusedByTheApi_EndsTheSession_AndStatusSaysWhy()
    {
        using var tunnel = await ConnectAsync(device: "pc-1");
        await _host.OpenSessionAsync("pc-2");   // the account's one seat goes to another device
        var deadline = DateTime.UtcNow.AddMinutes(3);
        while (tunnel.IsRunning && DateTime.UtcNow < deadline)
        {
            await Task.Delay(2000);
            await tunnel.GetStatusAsync();
        }
        Assert.False(tunnel.IsRunning);
        Assert.Equal("Your session is now in use on another device", tunnel.SessionEndedReason);
        Assert.True(tunnel.SessionEndedByAnotherDevice);
    }
}
