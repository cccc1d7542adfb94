/*
 * Holds static definitions and small helpers for the MainViewModel partial class. The definitions
 * are feature flags, a parsed geometry, a username pattern, two records and a reflection-built
 * list of brush and effect property names. Two guard methods compare generation counters saved in
 * an operation or snapshot target against the live counters, so stale asynchronous work can tell
 * that it has been superseded. The two network-change helpers run tunnel work and absorb its
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VeldaLia.Models;
using VeldaLia.Services;
using VeldaLia.Views;

namespace VeldaLia.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable, IUpsellHost
    {
        // Feature flag.
        public static readonly bool AutoConnectFeatureEnabled = false;

        // Feature flag.
        public static readonly bool MultiHopFeatureEnabled = true;
        private static readonly Geometry LockGeometry = Geometry.Parse(
            "F1 M 18,8 h -1 V 6 c 0,-2.76 -2.24,-5 -5,-5 S 7,3.24 7,6 v 2 H 6 c -1.1,0 -2,0.9 -2,2 v 10 c 0,1.1 0.9,2 2,2 h 12 c 1.1,0 2,-0.9 2,-2 V 10 c 0,-1.1 -0.9,-2 -2,-2 Z m -6,9 c -1.1,0 -2,-0.9 -2,-2 s 0.9,-2 2,-2 s 2,0.9 2,2 s -0.9,2 -2,2 Z m 3.1,-9 H 8.9 V 6 c 0,-1.71 1.39,-3.1 3.1,-3.1 s 3.1,1.39 3.1,3.1 v 2 Z");

        /// <summary>
        /// Anchored to the whole string, so a name must be 2 to 20 characters of lowercase letters,
        /// digits, dots, underscores or hyphens: "ab.c" matches, while "Ab" and a 21-character name
        /// do not.
        /// </summary>
        private static readonly Regex UsernameRegex = new(@"^[a-z0-9._-]{2,20}$", RegexOptions.Compiled);
        /// <summary>
        /// Carries a sign-in or sign-up request, with Register telling the two apart.
        /// </summary>
        private sealed record PendingAuthentication(string Email, string Password, bool Register);

        public sealed record ExitCountryGroup(
            string Country,
            bool ShowAuto,
            bool IsAuto,
            IReadOnlyList<ServerInfo> Servers);

        // Cached per-type list of Brush/Effect-typed property names on this ViewModel.
        private static readonly string[] ThemedPropertyNames = typeof(MainViewModel)
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => typeof(Brush).IsAssignableFrom(p.PropertyType) || typeof(Effect).IsAssignableFrom(p.PropertyType))
            .Select(p => p.Name)
            .ToArray();

        private static readonly SolidColorBrush TransparentBrush = new(Colors.Transparent);

        /// <summary>
        /// The timer raises Elapsed off the UI thread, so the reset is marshalled through the
        /// dispatcher; when Application.Current is null the reset is skipped.
        /// </summary>
        private void OnExportMessageTimeout(object? sender, ElapsedEventArgs e)
        {
            Application.Current?.Dispatcher.Invoke(() => ExportMessage = null);
        }

        /// <summary>
        /// A snapshot is still owned only while the account data, refresh and network generations
        /// all match the live values and no tunnel or kill switch is active. Any change such as a
        /// new refresh, a network change or a connect makes it false.
        /// </summary>
        private bool PublicIpTargetStillOwned(ref PublicIpSnapshotTarget target)
        {
            return OwnsAccountData(target.dataGeneration)
                && target.generation == Volatile.Read(ref _publicIpRefreshGeneration)
                && target.networkGeneration == Volatile.Read(ref _networkGeneration)
                && VpnStatus == VpnStatus.Disconnected
                && !_tunnel.IsRunning
                && !KillSwitchActive
                && !_tunnel.KillSwitchActive;
        }

        /// <summary>
        /// Volatile.Read returns the latest generation written by other threads, so an operation
        /// replaced by a newer connect attempt stops mutating state.
        /// </summary>
        private bool ConnectionCanStillMutate(ref ConnectionOperation operation)
        {
            return !operation.cts.IsCancellationRequested
                && !_disposed
                && operation.generation == Volatile.Read(ref _connectionGeneration);
        }

        private async Task RebindStealthAsync()
        {
            try
            {
                // A failed restart is only logged, so a rebind never ends in an unobserved
                // exception.
                await _tunnel.RestartObfuscationAsync();
            }
            catch (Exception ex)
            {
                Logger.Warn($"Stealth rebind on network change failed: {ex.Message}");
            }
        }

        private async Task ReconnectAfterNetworkChangeAsync()
        {
            try
            {
                // Exceptions from the quick connect are caught here and never escape the returned
                // task.
                await QuickConnectAsync();
            }
            catch (Exception)
            {
            }
        }
    }
}
