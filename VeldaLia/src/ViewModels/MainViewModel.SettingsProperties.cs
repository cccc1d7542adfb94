/*
 * Holds settings and panel state for the main view model as private fields that the
 * CommunityToolkit.Mvvm source generator turns into public bindable properties, each raising
 * change notifications when assigned. The fields cover the exit picker, kill switch, privacy
 * toggles, custom DNS, split tunnelling, DNS blocking, auto-connect, startup, notifications and
 * sidebar layout. Nothing here runs logic itself.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using QRCoder;
using VeldaLia.Core;
using VeldaLia.Services;

namespace VeldaLia.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IUpsellHost
{
    /// <summary>
    /// The generator names the public property by dropping the underscore and capitalising the next
    /// letter, so this field binds as IsExitPickerOpen. Renaming any field here renames its
    /// property and breaks bindings that use the old name.
    /// </summary>
    [ObservableProperty]
    private bool _isExitPickerOpen;

    // ── Kill Switch state ──
    [ObservableProperty]
    private bool _killSwitchActive;

    [ObservableProperty]
    private bool _killSwitchEnabled;

    [ObservableProperty]
    private bool _isReestablishing;

    [ObservableProperty]
    private bool _allowLanAccess;

    [ObservableProperty]
    private bool _trafficPaddingEnabled;

    [ObservableProperty]
    private bool _obfuscationEnabled;

    /// <summary>
    /// Starts as an empty string rather than null, as do the other input and error strings here, so
    /// bound text and string checks never begin with null.
    /// </summary>
    [ObservableProperty]
    private string _customDnsServer = string.Empty;

    // ── Split tunnelling ──
    [ObservableProperty]
    private bool _splitTunnelEnabled;

    /// <summary>
    /// Split tunnelling starts in exclude mode, using the constant from SplitTunnelSettings
    /// rather than a literal.
    /// </summary>
    [ObservableProperty]
    private string _splitTunnelMode = SplitTunnelSettings.ModeExclude;

    [ObservableProperty]
    private string _splitTunnelCidrInput = string.Empty;

    [ObservableProperty]
    private string _splitTunnelError = string.Empty;

    [ObservableProperty]
    private bool _splitTunnelAdvancedExpanded;

    /// <summary>
    /// The apps, routes and advanced sections all start collapsed; at most one of apps and routes is open.
    /// </summary>
    [ObservableProperty]
    private bool _splitTunnelAppsExpanded;

    [ObservableProperty]
    private bool _splitTunnelRoutesExpanded;

    [ObservableProperty]
    private bool _splitTunnelAppsAvailable;

    [ObservableProperty]
    private bool _splitTunnelAppsLoaded;

    [ObservableProperty]
    private string _splitTunnelAppsError = string.Empty;

    [ObservableProperty]
    private bool _splitTunnelAppsEnabled;

    [ObservableProperty]
    private bool _dnsBlockingEnabled;

    [ObservableProperty]
    private bool _isSavingDnsBlocking;

    [ObservableProperty]
    private string _dnsBlockingError = string.Empty;

    // ── Auto-connect ──
    [ObservableProperty]
    private string _autoConnectMode = TrayAutoConnect.Off;

    /// <summary>
    /// The generated property keeps the field's casing after the first letter, so it is
    /// NewTrustedSSID.
    /// </summary>
    [ObservableProperty]
    private string _newTrustedSSID = string.Empty;

    [ObservableProperty]
    private bool _appDetailsCopied;

    [ObservableProperty]
    private string _exportMessage = string.Empty;

    /// <summary>
    /// Starts with readable text rather than empty, so this status line has something to show from
    /// the start.
    /// </summary>
    [ObservableProperty]
    private string _killSwitchLastEvent = "Never activated in this session";

    [ObservableProperty]
    private bool _launchAtLogin;

    [ObservableProperty]
    private bool _startMinimized;

    [ObservableProperty]
    private bool _alertThroughFocusAssist;

    [ObservableProperty]
    private bool _notificationsEnabled;

    [ObservableProperty]
    private bool _showCompatibilitySettings;

    // Sidebar collapse/expand state.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SidebarToggleTip))]
    private bool _isSidebarCollapsed;

    [ObservableProperty]
    private bool _isPanelOpen;
}
