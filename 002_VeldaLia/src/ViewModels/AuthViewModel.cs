using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.Input;
using VeldaLia.Models;
using VeldaLia.Services;

namespace VeldaLia.ViewModels;

/// <summary>
/// View model for the sign-in and account panel; it mirrors state held by the authentication and
/// subscription services and keeps command availability in step with IsLoading and IsAuthenticated.
/// </summary>
public class AuthViewModel : ViewModelBase
{
    private readonly IAuthenticationService _authService;
    private string _email = string.Empty;
    private string _password = string.Empty;
    private bool _isLoading;
    private string? _errorMessage;
    private bool _isAuthenticated;

    public AuthViewModel(IAuthenticationService authService, ISubscriptionService subscriptionService)
    {
        _authService = authService;
        // Login, registration and logout all end by raising AuthenticationChanged, so
        // IsAuthenticated and the derived properties are refreshed here rather than after each
        // awaited call.
        _authService.AuthenticationChanged += (_, _) => UpdateComputedProperties();
        subscriptionService.SubscriptionChanged += (_, _) => OnPropertyChanged(nameof(Subscription));

        // Login and registration stay enabled with empty fields; the empty check happens inside
        // the command so the user gets a message instead of a greyed-out button.
        LoginCommand = new AsyncRelayCommand(LoginAsync, () => !IsLoading);
        RegisterCommand = new AsyncRelayCommand(RegisterAsync, () => !IsLoading);
        LogoutCommand = new AsyncRelayCommand(LogoutAsync, () => IsAuthenticated && !IsLoading);
        RefreshCommand = new AsyncRelayCommand(RefreshAsync, () => IsAuthenticated && !IsLoading);
    }

    public string Email
    {
        get => _email;
        set
        {
            if (SetProperty(ref _email, value))
            {
                (LoginCommand as AsyncRelayCommand)?.NotifyCanExecuteChanged();
                (RegisterCommand as AsyncRelayCommand)?.NotifyCanExecuteChanged();
            }
        }
    }

    public string Password
    {
        get => _password;
        set
        {
            if (SetProperty(ref _password, value))
            {
                (LoginCommand as AsyncRelayCommand)?.NotifyCanExecuteChanged();
                (RegisterCommand as AsyncRelayCommand)?.NotifyCanExecuteChanged();
            }
        }
    }

    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            if (SetProperty(ref _isLoading, value))
            {
                (LoginCommand as AsyncRelayCommand)?.NotifyCanExecuteChanged();
                (RegisterCommand as AsyncRelayCommand)?.NotifyCanExecuteChanged();
                (LogoutCommand as AsyncRelayCommand)?.NotifyCanExecuteChanged();
                (RefreshCommand as AsyncRelayCommand)?.NotifyCanExecuteChanged();
            }
        }
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set => SetProperty(ref _errorMessage, value);
    }

    public bool IsAuthenticated
    {
        get => _isAuthenticated;
        private set
        {
            if (SetProperty(ref _isAuthenticated, value))
            {
                (LogoutCommand as AsyncRelayCommand)?.NotifyCanExecuteChanged();
                (RefreshCommand as AsyncRelayCommand)?.NotifyCanExecuteChanged();
                // Subscription, device list and device limit depend on being signed in, so
                // bindings are told to re-read them whenever the sign-in state flips.
                OnPropertyChanged(nameof(Subscription));
                OnPropertyChanged(nameof(ConnectedDevices));
                OnPropertyChanged(nameof(MaxDevices));
            }
        }
    }

    public bool CanAddDevices => _authService.CanAddDevices;
    public string? CurrentUserEmail => _authService.CurrentUser?.Email;
    
    public SubscriptionStatus? Subscription => _authService.Subscription;
    
    public ObservableCollection<DeviceInfo> ConnectedDevices { get; } = [];
    /// <summary>
    /// Starts at 3 and is replaced by the value from the service on every refresh.
    /// </summary>
    public int MaxDevices { get; private set; } = 3;
    /// <summary>
    /// Can go negative if the server lists more devices than MaxDevices, e.g. 4 devices with a
    /// limit of 3 gives -1.
    /// </summary>
    public int AvailableSlots => MaxDevices - ConnectedDevices.Count;

    public IAsyncRelayCommand LoginCommand { get; }
    public IAsyncRelayCommand RegisterCommand { get; }
    public IAsyncRelayCommand LogoutCommand { get; }
    public IAsyncRelayCommand RefreshCommand { get; }

    /// <summary>
    /// Only refreshes when a token is already stored, so a fresh start without a session makes no
    /// network calls.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (_authService.IsAuthenticated)
        {
            IsLoading = true;
            // RefreshAsync sets IsLoading itself and clears it before returning, so these
            // surrounding assignments leave the flag false afterwards.
            await RefreshAsync();
            IsLoading = false;
        }
    }

    private async Task LoginAsync()
    {
        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Password))
        {
            ErrorMessage = "Заполните все поля";
            return;
        }

        IsLoading = true;
        ErrorMessage = null;

        try
        {
            // The service returns null on failure and stores the reason in settings instead of
            // throwing; the result is not checked here, and success shows up through
            // AuthenticationChanged.
            await _authService.LoginAsync(Email, Password);
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task RegisterAsync()
    {
        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Password))
        {
            ErrorMessage = "Заполните все поля";
            return;
        }

        if (!IsValidEmail(Email))
        {
            ErrorMessage = "Неверный формат email";
            return;
        }

        // Length counts UTF-16 code units, so a six-character password made of characters outside
        // the Basic Multilingual Plane can pass with only three visible characters.
        if (Password.Length < 6)
        {
            ErrorMessage = "Пароль должен быть минимум 6 символов";
            return;
        }

        IsLoading = true;
        ErrorMessage = null;

        try
        {
            await _authService.RegisterAsync(Email, Password);
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task LogoutAsync()
    {
        IsLoading = true;
        await _authService.LogoutAsync();
        // The device list is not bound to the service, so it has to be emptied here after signing
        // out.
        ConnectedDevices.Clear();
        IsLoading = false;
    }

    private async Task RefreshAsync()
    {
        // Nothing here catches exceptions; if one of the awaited calls throws, IsLoading stays
        // true and every command remains disabled.
        IsLoading = true;
        
        await _authService.RefreshSubscriptionAsync();
        
        // The device list is fetched twice per refresh, here and again inside
        // GetConnectedDevicesCountAsync.
        var devices = await _authService.GetDevicesAsync();
        ConnectedDevices.Clear();
        foreach (var device in devices)
            ConnectedDevices.Add(device);
        
        var (_, maxDevices) = await _authService.GetConnectedDevicesCountAsync();
        MaxDevices = maxDevices;
        
        // AvailableSlots is computed, so changes to the collection or to MaxDevices do not notify
        // it by themselves.
        OnPropertyChanged(nameof(AvailableSlots));
        OnPropertyChanged(nameof(Subscription));
        
        IsLoading = false;
    }

    private void UpdateComputedProperties()
    {
        IsAuthenticated = _authService.IsAuthenticated;
        OnPropertyChanged(nameof(CanAddDevices));
        OnPropertyChanged(nameof(CurrentUserEmail));
    }

    private static bool IsValidEmail(string email)
    {
        return Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
    }
}
