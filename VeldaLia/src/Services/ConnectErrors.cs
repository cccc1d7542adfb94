/*
 * Turns connection exceptions into short messages for the user, and offers the Windows network
 * checks that decide which message fits. Friendly tests its arms in order: offline state beats a
 * timeout, a timeout beats socket or HTTP error details, and anything unmatched falls back to the
 * exception's own message. The underlay checks skip the interface named after the tunnel, so the
 * VPN adapter alone never counts as connectivity.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Threading.Tasks;

namespace VeldaLia.Services;

public static class ConnectErrors {
    /// <summary>
    /// Queries connectivity on every call; the two-argument overload takes a state the caller
    /// already has.
    /// </summary>
    public static string Friendly(Exception ex) => Friendly(ex, IsOffline());

    /// <summary>
    /// The when clause covers both exception types, so a cancelled request while offline reports no
    /// internet rather than a timeout.
    /// </summary>
    public static string Friendly(Exception ex, bool offline)
        => ex switch {
            HttpRequestException or TaskCanceledException when offline
                => NoInternet,
            _ when IsTimeout(ex)
                => "The connection took too long. Try again or choose another location.",
            HttpRequestException hre when SocketErrorCode(hre) is System.Net.Sockets.SocketError.NetworkDown
                                              or System.Net.Sockets.SocketError.NetworkUnreachable
                => NoInternet,
            HttpRequestException hre when hre.HttpRequestError == HttpRequestError.ResponseEnded
                                          || hre.InnerException is IOException
                                          || SocketErrorCode(hre) is System.Net.Sockets.SocketError.ConnectionAborted
                                              or System.Net.Sockets.SocketError.ConnectionReset
                => "The internet connection was interrupted. Check Wi-Fi or mobile data, then try again.",
            HttpRequestException hre when hre.HttpRequestError is HttpRequestError.NameResolutionError
                                          or HttpRequestError.ConnectionError
                => "Couldn’t reach the server. Check your internet connection, then try again.",
            ApiException apiEx when IsUnexplainedServerFailure(apiEx)
                => ServerUnreachable,
            _ => ex.Message,
        };

    /// <summary>
    /// A null internet profile means Windows sees no internet route; if the query itself fails, the
    /// result is online, so Friendly falls through to its other arms.
    /// </summary>
    public static bool IsOffline() {
        try {
            return Windows.Networking.Connectivity.NetworkInformation
                    .GetInternetConnectionProfile() == null;
        } catch (Exception) { return false; }
    }

    /// <summary>
    /// True only when no profile outside the tunnel adapter reports internet or constrained
    /// internet access; no profiles also gives true, and an exception gives false.
    /// </summary>
    public static bool IsUnderlayOffline(string tunnelName) {
        try {
            var tunnels = new HashSet<Guid>();
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces()) {
                if (ni.Name.Equals(tunnelName, StringComparison.OrdinalIgnoreCase)) {
                    tunnels.Add(Guid.TryParse(ni.Id, out var id) ? id : Guid.Empty);
                }
            }
            foreach (var profile in Windows.Networking.Connectivity.NetworkInformation
                         .GetConnectionProfiles()) {
                var adapter = profile.NetworkAdapter;
                // Profiles on the tunnel's own adapter are skipped so the tunnel's access is not
                // mistaken for the physical link's.
                if (adapter is null || tunnels.Contains(adapter.NetworkAdapterId)) {
                    continue;
                }
                var level = profile.GetNetworkConnectivityLevel();
                if (level is Windows.Networking.Connectivity.NetworkConnectivityLevel
                        .InternetAccess or Windows.Networking.Connectivity.NetworkConnectivityLevel.ConstrainedInternetAccess) {
                    return false;
                }
            }
            return true;
        } catch (Exception) { return false; }
    }

    /// <summary>
    /// The first up, non-tunnel interface with a specified gateway proves the link is up; with only
    /// loopback and the tunnel up it returns true.
    /// </summary>
    public static bool IsUnderlayLinkDown(string tunnelName) {
        try {
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces()) {
                if (ni.OperationalStatus != OperationalStatus.Up) {
                    continue;
                }
                if (ni.Name.Equals(tunnelName, StringComparison.OrdinalIgnoreCase)) {
                    continue;
                }
                foreach (var gw in ni.GetIPProperties().GatewayAddresses) {
                    var a = gw.Address;
                    if (!a.Equals(System.Net.IPAddress.Any)
                        && !a.Equals(System.Net.IPAddress.IPv6Any)) {
                        return false;
                    }
                }
            }
            return true;
        } catch (Exception) { return false; }
    }

    /// <summary>
    /// The inner NetworkDown socket error lets Friendly map this back to NoInternet even with
    /// offline false: the timeout arm fails, then the NetworkDown arm matches.
    /// </summary>
    public static void ThrowIfOffline() {
        if (IsOffline()) {
            throw new HttpRequestException(HttpRequestError.ConnectionError,
                NoInternet,
                new System.Net.Sockets.SocketException((int)System.Net.Sockets.SocketError.NetworkDown));
        }
    }

    /// <summary>
    /// HttpClient reports its own timeout as TaskCanceledException wrapping TimeoutException; a
    /// plain cancellation is not a timeout.
    /// </summary>
    public static bool IsTimeout(Exception ex) {
        if (ex is TaskCanceledException { InnerException: TimeoutException }) {
            return true;
        }
        if (ex is HttpRequestException hre) {
            return SocketErrorCode(hre) == System.Net.Sockets.SocketError.TimedOut;
        }
        return false;
    }

    /// <summary>
    /// Only 5xx codes qualify, and 502 and 504 always do. For example, 500 with "HTTP 500" or a
    /// blank message gives true, while 500 with "Database locked" gives false, so the server's text
    /// is shown.
    /// </summary>
    public static bool IsUnexplainedServerFailure(ApiException ex) {
        int code = (int)ex.StatusCode;
        if (code is < 500 or > 599) {
            return false;
        }
        if (code is 502 or 504) {
            return true;
        }
        var m = ex.Message.Trim();
        return m.Length == 0 || m == "Unknown error" || m == $"HTTP {code}";
    }

    private static System.Net.Sockets.SocketError? SocketErrorCode(HttpRequestException ex)
        => (ex.InnerException as System.Net.Sockets.SocketException)?.SocketErrorCode;

    public const string ServerUnreachable = "Couldn’t reach that server. Try again in a moment.";
    public const string NoInternet = "No internet connection. Connect to Wi-Fi or turn on mobile data.";
}
