using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Networking.Connectivity;

namespace VeldaLia.Services;

/// <summary>The Wi-Fi network this PC is on, as Windows' connection profiles report it.</summary>
public static class WiFiService
{
    /// <summary>The SSID of the connected Wi-Fi network; null off Wi-Fi or when Windows won't say.</summary>
    public static string? GetCurrentSsid()
    {
        try
        {
            var profile = NetworkInformation.GetInternetConnectionProfile();
            if (profile is { IsWlanConnectionProfile: true })
                return profile.WlanConnectionProfileDetails?.GetConnectedSsid();
            // Without internet the Wi-Fi profile is not the internet profile; any connected
            // Wi-Fi profile still names the network.
            return NetworkInformation.GetConnectionProfiles()
                .Where(p => p.IsWlanConnectionProfile && p.GetNetworkConnectivityLevel() != NetworkConnectivityLevel.None)
                .Select(p => p.WlanConnectionProfileDetails?.GetConnectedSsid())
                .FirstOrDefault(s => !string.IsNullOrEmpty(s));
        }
        catch (Exception ex)
        {
            Logger.Warn("Wi-Fi SSID lookup failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>True when the connected Wi-Fi network is one of <paramref name="trustedSsids"/>.</summary>
    public static bool IsOnTrustedNetwork(IEnumerable<string> trustedSsids)
    {
        var ssid = GetCurrentSsid();
        return !string.IsNullOrEmpty(ssid) && trustedSsids.Contains(ssid, StringComparer.Ordinal);
    }
}
