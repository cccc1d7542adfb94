using System.Net;
using VeldaLia.Services;
using Xunit;

namespace VeldaLia.Tests.Service;

public class KillSwitchPlanTests
{
    private static int Count(KillSwitchPlan plan, KillSwitchAction action, bool? v4 = null) =>
        plan.Rules.Count(r => r.Action == action && (v4 is null || r.V4 == v4));

    [Fact]
    public void BaseRulesCoverBothFamiliesWithTheBlocksInTheFirstSlots()
    {
        var plan = KillSwitchWfp.BuildPlan("203.0.113.5:51820");

        Assert.Equal(IPAddress.Parse("203.0.113.5"), plan.ServerIp);
        // IsArmed probes key slots 0 and 1 for the catch-all blocks.
        Assert.All(plan.Rules.Take(2), r => Assert.Equal(KillSwitchAction.Block, r.Action));
        Assert.True(plan.BlocksBothFamilies);
        Assert.True(plan.PermitsDhcpBothFamilies);
        Assert.False(plan.PermitsLan);
        Assert.Equal(1, Count(plan, KillSwitchAction.PermitServer, v4: true));
        Assert.Equal(2, Count(plan, KillSwitchAction.PermitTunnel));
        Assert.Equal(2, Count(plan, KillSwitchAction.PermitLoopback));
    }

    [Theory]
    [InlineData("not-an-ip:51820")]
    [InlineData("")]
    public void AnEndpointThatIsNoAddressIsRefused(string endpoint) =>
        Assert.Throws<ArgumentException>(() => KillSwitchWfp.BuildPlan(endpoint));

    [Theory]
    [InlineData(false, 0)]
    // One subnet (given twice) plus three IPv4 and two IPv6 discovery ranges.
    [InlineData(true, 6)]
    public void LanPermitsOnlyWithAllowLan(bool allowLan, int lanRules)
    {
        var subnet = new LanSubnet(IPAddress.Parse("192.168.1.0"), 24);
        var plan = KillSwitchWfp.BuildPlan("203.0.113.5:51820", allowLan: allowLan, lanSubnets: [subnet, subnet]);

        Assert.Equal(lanRules, Count(plan, KillSwitchAction.PermitLan));
        if (allowLan)
        {
            Assert.Contains(plan.Rules, r => r.Action == KillSwitchAction.PermitLan && r.V4 && r.PrefixLength == 24
                && r.Ip!.Equals(subnet.Network));
            Assert.Equal(2, Count(plan, KillSwitchAction.PermitLan, v4: false));
        }
    }

    [Fact]
    public void EachAppGetsOnePermitPerFamily()
    {
        var plan = KillSwitchWfp.BuildPlan("203.0.113.5:51820", permitApps: [@"C:\a.exe", @"C:\b.exe"]);

        var apps = plan.Rules.Where(r => r.Action == KillSwitchAction.PermitApp).ToList();
        Assert.Equal(4, apps.Count);
        Assert.Equal(2, apps.Count(r => r.AppPath == @"C:\a.exe"));
        Assert.Single(apps, r => r.AppPath == @"C:\b.exe" && !r.V4);
    }

    [Fact]
    public void ControlPlaneAndDnsPermitsAreIpv4DistinctAndCapped()
    {
        var controlPlane = Enumerable.Range(1, 40).Select(i => IPAddress.Parse($"198.51.100.{i}"))
            .Append(IPAddress.Parse("198.51.100.1")).Append(IPAddress.IPv6Loopback).ToList();
        var dns = new[] { IPAddress.Parse("192.0.2.53"), IPAddress.Parse("192.0.2.53"), IPAddress.Parse("2001:db8::53") };

        var plan = KillSwitchWfp.BuildPlan("203.0.113.5:51820", controlPlane, dnsResolvers: dns);

        // The server's own permit plus 32 control-plane permits.
        Assert.Equal(33, Count(plan, KillSwitchAction.PermitServer));
        var dnsRule = Assert.Single(plan.Rules, r => r.Action == KillSwitchAction.PermitDns);
        Assert.Equal(IPAddress.Parse("192.0.2.53"), dnsRule.Ip);
    }

    [Fact]
    public void APlanPastTheKeySlotsIsRefused()
    {
        var apps = Enumerable.Range(0, 60).Select(i => $@"C:\app{i}.exe").ToList();
        Assert.Throws<InvalidOperationException>(() => KillSwitchWfp.BuildPlan("203.0.113.5:51820", permitApps: apps));
    }

    [Theory]
    [InlineData("AllowedIPs = 0.0.0.0/0, ::/0\nDNS = 10.64.0.1", false)]
    [InlineData("AllowedIPs = 10.64.0.0/16\nDNS = 10.64.0.1", true)]
    [InlineData("AllowedIPs = 10.64.0.0/16\nDNS = 10.64.0.1, 9.9.9.9", false)]
    [InlineData("AllowedIPs = 10.64.0.0/16", false)]
    public void DnsGuardIsNeededWhenEveryResolverIsRoutedThroughTheTunnel(string config, bool needed) =>
        Assert.Equal(needed, KillSwitchWfp.NeedsDnsGuard(config));
}
