/*
 * Ends VPN sessions for the view model: it cancels a connect that is still in flight, fully exits
 * a session and confirms the result with the service, and loads sealed mail keys from the API.
 * Both teardown paths first invalidate recovery and stop auto-reconnect. They then cancel the
 * shared connect token source and await the shared pending connect task before acting on the
 * status it left behind. Session exit runs between BeginSessionExit and EndSessionExit, and the
 * end call runs even when the service check throws.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using VeldaLia.Core.Ipc;
using VeldaLia.Crypto;
using VeldaLia.Models;
using VeldaLia.Services;
namespace VeldaLia.ViewModels;
public partial class MainViewModel : ObservableObject, IDisposable, IUpsellHost
{
    // Aborts a connect that is still in flight. If the attempt finished anyway it is
    // disconnected normally; otherwise the service is asked to release what it set up.
    private async Task CancelConnectAsync()
    {
        InvalidateRecovery();
        CancelAutoReconnect();
        // Only a connect in progress is cancelled; any other status returns after recovery and
        // reconnect have been stopped.
        if (VpnStatus != VpnStatus.Connecting)
            return;
        IsCancelling = true;
        VpnStatus = VpnStatus.Disconnecting;
        try
        {
            // The token source may already be disposed, and that case is ignored.
            try { _connectCts?.Cancel(); } catch (ObjectDisposedException) { }
            try
            {
                await _tunnel.CancelConnectAsync();
            }
            catch (Exception ex) { Logger.Warn("Cancel request to service failed: " + ex.Message); }

            var pending = _connectTask;
            if (pending != null)
            {
                // Waits for the attempt to unwind so the checks below see its final status; its
                // own exceptions are swallowed because the cancel was requested.
                try { await pending; } catch { }
            }

            // The attempt can complete before cancellation takes effect, so a Connected result
            // goes through the normal disconnect.
            if (VpnStatus == VpnStatus.Connected)
            {
                await DisconnectAsync();
                return;
            }
            if (VpnStatus == VpnStatus.Disconnecting)
            {
                await ReleaseAfterCancelAsync();
                VpnStatus = VpnStatus.Disconnected;
                // The kill switch flag is re-read from the tunnel rather than assumed to be off.
                KillSwitchActive = _tunnel.KillSwitchActive;
                Error = null;
            }
        }
        finally
        {
            IsCancelling = false;
        }
    }

    // A 400 means the account has no sealed mail keys yet.
    private async Task<MailKeys.Sealed?> LoadSealedMailKeysAsync()
    {
        try
        {
            var keys = await _api.SealedMailKeysAsync();
            return new MailKeys.Sealed(keys.DhPriv, keys.MlkemPriv, keys.SentKey, keys.DhPub, keys.MlkemPub, keys.KeyId);
        }
        catch (ApiException ex) when (ex.StatusCode == HttpStatusCode.BadRequest)
        {
            return null;
        }
    }

    // Tears the whole session down and verifies with the service that neither the tunnel
    // nor the kill switch is left behind. When called from the connect attempt that is
    // itself unwinding, that attempt is not awaited.
    private async Task ExitSessionAsync(CancellationTokenSource? unwindingConnection)
    {
        BeginSessionExit();
        InvalidateRecovery();
        CancelAutoReconnect();
        try { _connectCts?.Cancel(); } catch (ObjectDisposedException) { }
        try
        {
            var pending = _connectTask;
            // This is true only when the caller passes the token source currently held, so the
            // attempt calling from its own unwinding is not awaited.
            bool unwindingSelf = unwindingConnection != null && ReferenceEquals(unwindingConnection, _connectCts);
            // Any local or stored sign of a session counts as active. If there is none, the
            // service is probed, and the method returns without changing state when the probe
            // fails or reports nothing running.
            bool active = VpnStatus != VpnStatus.Disconnected || KillSwitchActive || _tunnel.IsRunning ||
                          _tunnel.KillSwitchActive || (pending != null && !pending.IsCompleted) ||
                          _currentConnectionId != null || _tokens.ActiveConnectionId != null;
            if (!active)
            {
                IpcStatus probe;
                try
                {
                    probe = await _tunnel.GetStatusAsync();
                }
                catch { return; }
                if (!probe.IsRunning && !probe.KillSwitchActive)
                    return;
            }

            await _tunnel.CancelConnectAsync();
            if (pending != null && !unwindingSelf)
            {
                try { await pending; }
                catch (Exception ex) { Logger.Warn("Pending connection ended during cleanup: " + ex.Message); }
            }
            await _tunnel.StopAsync(true);

            // If the service still reports a tunnel or kill switch, the method throws before local
            // session fields are cleared, so a retry still sees an active session.
            var status = await _tunnel.GetStatusAsync();
            KillSwitchActive = status.KillSwitchActive;
            if (status.IsRunning || status.KillSwitchActive)
                throw new InvalidOperationException("The VPN service has not finished releasing the tunnel and kill switch. Please retry.");

            StopStatsTimer();
            StopLatencyTimer();
            _currentConnectionId = null;
            // The stored connection id is cleared as well, so it no longer marks a session as
            // active on a later exit.
            _tokens.SaveActiveConnectionId(null);
            ConnectedServer = null;
            VpnStatus = VpnStatus.Disconnected;
            MultiHopInfo = null;
            MultiHopEnabled = false;
            NeedsReconnect = false;
            _appliedTunnelSettings = null;
            Protocol = null;
            TunnelIP = EgressIP = Latency = null;
        }
        finally
        {
            EndSessionExit();
        }
    }
}
