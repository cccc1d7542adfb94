using System.Net;
using System.Net.Sockets;
using System.Text;
using VeldaLia.Models;

namespace VeldaLia.Services;

/// <summary>
/// Builds the wg-quick configuration files handed to a TunnelProvider.
/// The private key (generated locally) is injected here — it never comes from the server.
/// 
/// Everything the server returns is strictly validated before it goes into the
/// configuration, so a malicious or compromised server cannot inject arbitrary
/// directives (DNS, PostUp, etc.).
/// </summary>
public static class WireGuardConfig
{
    private const string Ipv6Ula = "fd00:5ec:1a::2/64";

    public static string SingleHop(string privateKey, ConnectResponse response, SplitTunnelOptions? splitTunnel = null)
    {
        // Validate every field before it goes into the configuration.
        AssertNoInjection(response.TunnelIp, response.Dns, response.ServerPublicKey, response.ServerEndpoint);
        AssertServerPublicKey(response.ServerPublicKey);
        AssertServerAddrs(response.TunnelIp, response.Dns);

        var sb = new StringBuilder();
        sb.AppendLine("[Interface]");
        sb.AppendLine($"PrivateKey = {privateKey}");
        sb.AppendLine($"Address = {response.TunnelIp}, {Ipv6Ula}");
        sb.AppendLine($"DNS = {response.Dns}");
        sb.AppendLine();
        sb.AppendLine("[Peer]");
        sb.AppendLine($"PublicKey = {response.ServerPublicKey}");
        sb.AppendLine($"Endpoint = {response.ServerEndpoint}");
        // AppendPsk throws on a missing or bad key, so no configuration string is ever returned
        // without a PresharedKey line.
        AppendPsk(sb, response.PresharedKey);
        sb.AppendLine($"AllowedIPs = {BuildAllowedIPs(splitTunnel)}");
        sb.AppendLine("PersistentKeepalive = 25");
        return sb.ToString();
    }

    public static string MultiHop(string privateKey, MultiHopResponse response, SplitTunnelOptions? splitTunnel = null)
    {
        // Validate every field before it goes into the configuration.
        AssertNoInjection(
            response.TunnelIp, response.Dns, response.ServerPublicKey, response.ServerEndpoint,
            response.EntryCountry, response.RelayCountry, response.ExitCountry);
        AssertServerPublicKey(response.ServerPublicKey);
        AssertServerAddrs(response.TunnelIp, response.Dns);

        var sb = new StringBuilder();
        sb.AppendLine("[Interface]");
        sb.AppendLine($"PrivateKey = {privateKey}");
        sb.AppendLine($"Address = {response.TunnelIp}, {Ipv6Ula}");
        sb.AppendLine($"DNS = {response.Dns}");
        // 1280 is the minimum IPv6 link MTU. Each hop adds encapsulation overhead, so the smaller
        // value keeps packets within that limit.
        sb.AppendLine("MTU = 1280");
        sb.AppendLine();
        sb.AppendLine("[Peer]");
        sb.AppendLine($"PublicKey = {response.ServerPublicKey}");
        sb.AppendLine($"Endpoint = {response.ServerEndpoint}");
        AppendPsk(sb, response.PresharedKey);
        sb.AppendLine($"AllowedIPs = {BuildAllowedIPs(splitTunnel)}");
        sb.AppendLine("PersistentKeepalive = 25");
        sb.AppendLine($"# {response.Hops}-hop: {response.EntryCountry} > {response.RelayCountry} > {response.ExitCountry}");
        return sb.ToString();
    }

    /// <summary>
    /// Rejects any server field whose content could break the structure of the WireGuard
    /// configuration file: strings containing \n, \r, \0 or any other control character. A
    /// single \n injected into a field such as Dns could open a new section (e.g.
    /// [RogueSection]) or inject commands.
    /// </summary>
    private static void AssertNoInjection(params string?[] fields)
    {
        // Null fields pass this check; the key and address checks that follow reject the null
        // values that matter.
        if (fields.Any(f => f != null && f.Any(char.IsControl)))
        {
            throw new TunnelException(
                "Server returned an invalid tunnel parameter, refusing to build the tunnel");
        }
    }

    /// <summary>
    /// Checks that DNS and TunnelIp really are IP addresses (or comma-separated lists of
    /// addresses). Rejects any other format, which WireGuard would not accept or which could be
    /// used for subtler injections.
    /// </summary>
    private static void AssertServerAddrs(string tunnelIp, string? dns)
    {
        // TunnelIp must be a valid IP CIDR
        if (!IsIpOrCidr(tunnelIp))
        {
            throw new TunnelException(
                "Server returned an invalid tunnel address, refusing to build the tunnel");
        }

        // DNS may be empty or a comma-separated list of IPs
        if (!string.IsNullOrEmpty(dns))
        {
            foreach (var d in dns.Split(','))
            {
                if (!IPAddress.TryParse(d.Trim(), out _))
                {
                    throw new TunnelException(
                        "Server returned an invalid DNS address, refusing to build the tunnel");
                }
            }
        }
    }

    private static bool IsIpOrCidr(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;

        var slash = value.IndexOf('/');
        if (slash < 0)
        {
            return IPAddress.TryParse(value, out _);
        }

        if (!IPAddress.TryParse(value[..slash], out var addr)) return false;
        if (!int.TryParse(value[(slash + 1)..], out var prefix)) return false;

        var maxPrefix = addr.AddressFamily == AddressFamily.InterNetworkV6 ? 128 : 32;
        return prefix >= 0 && prefix <= maxPrefix;
    }

    private static void AssertServerPublicKey(string? value)
    {
        // 32 bytes encode to exactly 44 Base64 characters, one of them the '=' padding. Checking
        // the length first rejects oversized input before decoding.
        if (value is null || value.Length != 44 || !TryDecodeBase64(value, out var bytes) || bytes.Length != 32)
        {
            throw new TunnelException(
                "Server returned an invalid public key, refusing to build the tunnel");
        }
    }

    // PSK is fail-closed: anything other than a well-formed 32-byte PSK refuses to connect.
    private static void AppendPsk(StringBuilder sb, string? psk)
    {
        if (string.IsNullOrEmpty(psk) || !TryDecodeBase64(psk, out var pskBytes) || pskBytes.Length != 32)
        {
            throw new TunnelException(
                "PQ preshared key missing or malformed, refusing to build a classical tunnel");
        }
        sb.AppendLine($"PresharedKey = {psk}");
    }

    private static bool TryDecodeBase64(string value, out byte[] bytes)
    {
        try
        {
            bytes = Convert.FromBase64String(value);
            return true;
        }
        catch (FormatException)
        {
            bytes = Array.Empty<byte>();
            return false;
        }
    }

    // Full tunnel by default. In "exclude" mode, the listed CIDRs bypass the tunnel.
    // WireGuard has no exclude keyword, so this function builds the set of CIDRs that
    // cover everything EXCEPT the excluded ones for each IP family.
    //
    // Algorithm: start from the full space (0.0.0.0/0 or ::/0),
    // then recursively subtract each exclusion by halving the CIDR.
    // Malformed entries and /0 prefixes are skipped.
    private static string BuildAllowedIPs(SplitTunnelOptions? splitTunnel)
    {
        const string v4All = "0.0.0.0/0";
        const string v6All = "::/0";

        // A null option set, a disabled one, or an empty route list all give a full tunnel for
        // both families.
        if (splitTunnel is not { Enabled: true, Routes.Count: > 0 })
        {
            return $"{v4All}, {v6All}";
        }

        // The comparison is exact and case-sensitive. Any other Mode value, including "Include",
        // falls through to exclude handling.
        if (splitTunnel.Mode == "include")
        {
            // Full replace: the routes are used as-is, no subtraction
            return string.Join(", ", splitTunnel.Routes);
        }

        // Exclude mode: separate v4 from v6 exclusions
        var v4Exclusions = new List<string>();
        var v6Exclusions = new List<string>();
        foreach (var r in splitTunnel.Routes)
        {
            var parts = r?.Split('/');
            if (parts is not { Length: 2 })
            {
                continue;
            }
            if (!IPAddress.TryParse(parts[0], out var addr) || !int.TryParse(parts[1], out var prefix))
            {
                continue;
            }
            var maxPrefix = addr.AddressFamily == AddressFamily.InterNetworkV6 ? 128 : 32;
            // A /0 exclusion would leave nothing for that family, so it is skipped instead of
            // applied.
            if (prefix < 0 || prefix > maxPrefix || prefix == 0)
            {
                continue;
            }

            if (addr.AddressFamily == AddressFamily.InterNetworkV6)
            {
                v6Exclusions.Add(r!);
            }
            else
            {
                v4Exclusions.Add(r!);
            }
        }

        var allowedIps = new List<string>();

        // A family with no exclusions keeps its whole address space, so excluding only IPv4 ranges
        // still tunnels all IPv6.
        if (v4Exclusions.Count > 0)
        {
            allowedIps.AddRange(SubtractCidrs(v4All, v4Exclusions));
        }
        else
        {
            allowedIps.Add(v4All);
        }

        if (v6Exclusions.Count > 0)
        {
            allowedIps.AddRange(SubtractCidrs(v6All, v6Exclusions));
        }
        else
        {
            allowedIps.Add(v6All);
        }

        return string.Join(", ", allowedIps);
    }

    /// <summary>
    /// Subtract a list of excluded CIDRs from a base CIDR and return the remaining
    /// CIDRs that cover everything except the exclusions.
    /// Standard algorithm: if the base overlaps an exclusion, halve the CIDR
    /// and recurse until reaching the excluded prefix.
    /// </summary>
    private static List<string> SubtractCidrs(string baseCidr, List<string> exclusions)
    {
        // Each exclusion is applied to every range left by the previous ones, so overlapping or
        // duplicate exclusions do not produce duplicate output.
        var ranges = new List<string> { baseCidr };

        foreach (var excl in exclusions)
        {
            var next = new List<string>();
            foreach (var range in ranges)
            {
                next.AddRange(SubtractSingle(range, excl));
            }
            ranges = next;
        }

        return ranges;
    }

    /// <summary>
    /// Subtract a single CIDR (exclusion) from a base CIDR.
    /// Returns the list of resulting CIDRs.
    /// </summary>
    private static List<string> SubtractSingle(string baseCidr, string exclusion)
    {
        var (baseAddr, basePrefix) = ParseCidr(baseCidr);
        var (exclAddr, exclPrefix) = ParseCidr(exclusion);

        // If the exclusion contains the base → nothing remains
        if (Contains(exclAddr, exclPrefix, baseAddr, basePrefix))
        {
            return new List<string>();
        }

        // If the base does not contain the exclusion → the base is kept unchanged
        if (!Contains(baseAddr, basePrefix, exclAddr, exclPrefix))
        {
            return new List<string> { baseCidr };
        }

        // Split the base in two halves
        var newPrefix = basePrefix + 1;
        var results = new List<string>();

        // Lower half (first half of the range at the same prefix level)
        var lowerCidr = $"{baseAddr}/{newPrefix}";

        // Upper half (set the bit at position new_prefix-1)
        var upperBytes = baseAddr.GetAddressBytes();
        var bitIndex = basePrefix; // this bit transitions from network to host
        upperBytes[bitIndex / 8] |= (byte)(0x80 >> (bitIndex % 8));
        var upperAddr = new IPAddress(upperBytes);
        var upperCidr = $"{upperAddr}/{newPrefix}";

        // Recursively subtract from each half
        results.AddRange(SubtractSingle(lowerCidr, exclusion));
        results.AddRange(SubtractSingle(upperCidr, exclusion));

        return results;
    }

    /// <summary>
    /// Check whether CIDR outerAddr/outerPrefix completely contains innerAddr/innerPrefix.
    /// </summary>
    private static bool Contains(IPAddress outerAddr, int outerPrefix, IPAddress innerAddr, int innerPrefix)
    {
        if (outerAddr.AddressFamily != innerAddr.AddressFamily)
        {
            return false;
        }

        if (innerPrefix < outerPrefix)
        {
            return false; // The inner prefix is shorter → cannot be contained
        }

        var outerBytes = outerAddr.GetAddressBytes();
        var innerBytes = innerAddr.GetAddressBytes();

        // Compare the prefix bits of the outer network
        for (var i = 0; i < outerPrefix; i++)
        {
            var byteIdx = i / 8;
            var bitIdx = 7 - (i % 8);
            var outerBit = (outerBytes[byteIdx] >> bitIdx) & 1;
            var innerBit = (innerBytes[byteIdx] >> bitIdx) & 1;
            if (outerBit != innerBit)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Parse a CIDR into an (IPAddress, prefix) tuple.
    /// </summary>
    private static (IPAddress Address, int Prefix) ParseCidr(string cidr)
    {
        var parts = cidr?.Split('/');
        if (parts == null || parts.Length != 2)
        {
            throw new FormatException($"Invalid CIDR (expected ADDR/PREFIX): '{cidr}'");
        }

        if (!IPAddress.TryParse(parts[0], out var addr))
        {
            throw new FormatException($"Invalid CIDR address: '{parts[0]}'");
        }

        if (!int.TryParse(parts[1], out var prefix))
        {
            throw new FormatException($"Invalid CIDR prefix: '{parts[1]}'");
        }

        var maxPrefix = addr.AddressFamily == AddressFamily.InterNetworkV6 ? 128 : 32;
        if (prefix < 0 || prefix > maxPrefix)
        {
            throw new FormatException($"CIDR prefix out of range (0–{maxPrefix}): '{cidr}'");
        }

        return (addr, prefix);
    }
}
