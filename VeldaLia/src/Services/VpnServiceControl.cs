/*
 * Reports the VeldaLiaService Windows service as one of four states. A missing service is told
 * apart from every other failure, so callers can tell a service that is not installed from one
 * that is only not running.
 */
using System;
using System.ComponentModel;
using System.Runtime.Versioning;
using System.ServiceProcess;

namespace VeldaLia.Services;

/// <summary>
/// Reads the state of the VeldaLiaService Windows service from the service control manager.
/// </summary>
[SupportedOSPlatform("windows")]
public static class VpnServiceControl
{
    private const string ServiceName = "VeldaLiaService";

    public static VpnServiceState Query()
    {
        try
        {
            using var sc = new ServiceController(ServiceName);
            // Any status other than Running, such as StartPending or Paused, is reported as
            // Stopped.
            return sc.Status == ServiceControllerStatus.Running
                ? VpnServiceState.Running
                : VpnServiceState.Stopped;
        }
        catch (InvalidOperationException ex) when (ex.InnerException is Win32Exception { NativeErrorCode: 1060 })
        {
            // ERROR_SERVICE_DOES_NOT_EXIST
            return VpnServiceState.NotInstalled;
        }
        catch (Exception)
        {
            // Any other failure yields Unknown, so callers get a state instead of an exception.
            return VpnServiceState.Unknown;
        }
    }
}
