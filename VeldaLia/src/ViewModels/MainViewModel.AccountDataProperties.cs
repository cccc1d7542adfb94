/*
 * Holds the view model's bindable state as private fields that the CommunityToolkit source
 * generator turns into public properties raising PropertyChanged. The state covers layout, theme,
 * public IP, device and admin loading, custom DNS editing, update installation, and account and
 * billing data. The field initialisers set the starting values, and setting a generated property
 * notifies bound views.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using VeldaLia.Models;

namespace VeldaLia.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable, IUpsellHost
    {
        [ObservableProperty]
        private bool _isWideLayout;

        /// <summary>
        /// Starts as "System". The generated setter compares values with the default equality
        /// comparer, so assigning the same string raises no notification.
        /// </summary>
        [ObservableProperty]
        private string _themeMode = "System";

        /// <summary>
        /// A change to PublicIp also raises PropertyChanged for the five listed dependent
        /// properties, so bindings to them refresh even though they are never assigned directly.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(PublicIpDisplay),
                                                      nameof(IpRowValue),
                                                      nameof(ShowExposedIp),
                                                      nameof(MapLocationCode),
                                                      nameof(IsMapVisible))]
        private string? _publicIp;

        [ObservableProperty]
        private string? _publicIpCountry;

        [ObservableProperty]
        private bool _isLoadingDevices;

        [ObservableProperty]
        private bool _hasLoadedDevices;

        [ObservableProperty]
        private string? _deviceError;

        [ObservableProperty]
        private bool _isLoadingAdmin;

        [ObservableProperty]
        private string? _adminError;

        [ObservableProperty]
        private string _adminTab = "Abuse";

        /// <summary>
        /// The counters start at zero, and each one notifies separately when it changes.
        /// </summary>
        [ObservableProperty]
        private int _adminDnsblChecked;

        [ObservableProperty]
        private int _adminDnsblListedCount;

        [ObservableProperty]
        private int _adminDnsblUnknownCount;

        [ObservableProperty]
        private int _adminMetricsDownloads;

        [ObservableProperty]
        private int _adminMetricsVersionChecks;

        /// <summary>
        /// Each admin area has its own failure flag, false by default, set apart from the shared
        /// AdminError text.
        /// </summary>
        [ObservableProperty]
        private bool _adminAbuseFailed;

        [ObservableProperty]
        private bool _adminDnsblFailed;

        [ObservableProperty]
        private bool _adminConnectionsFailed;

        [ObservableProperty]
        private bool _adminServersFailed;

        [ObservableProperty]
        private bool _adminAuditFailed;

        [ObservableProperty]
        private bool _adminMetricsFailed;

        // ---- Custom DNS card ----

        [ObservableProperty]
        private string? _customDnsError;

        [ObservableProperty]
        private bool _isDnsEditorOpen;

        [ObservableProperty]
        private string _dnsDraftProvider = "cloudflare";

        /// <summary>
        /// The draft address starts empty rather than null, so bindings get a non-null string.
        /// </summary>
        [ObservableProperty]
        private string _dnsDraftAddress = "";

        [ObservableProperty]
        private string? _dnsDraftError;

        [ObservableProperty]
        private bool _isSavingDns;

        [ObservableProperty]
        private bool _updateRequired;

        [ObservableProperty]
        private string? _updateAvailableVersion;

        [ObservableProperty]
        private bool _isInstallingUpdate;

        [ObservableProperty]
        private int _updateProgressPercent;

        [ObservableProperty]
        private string? _updateStatusText;

        [ObservableProperty]
        private string? _updateInstallError;

        /// <summary>
        /// Account and Billing stay null until they are assigned, so bindings see null first.
        /// </summary>
        [ObservableProperty]
        private AccountInfo? _account;

        [ObservableProperty]
        private BillingStatus? _billing;
    }
}
