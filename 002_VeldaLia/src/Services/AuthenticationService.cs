using System.Net.Http.Json;
using System.Text.Json;
using VeldaLia.Models;

namespace VeldaLia.Services;

/// <summary>
/// Talks to the account API; tokens and the current user live in the settings service, so signed-in
/// state outlasts this instance.
/// </summary>
public class AuthenticationService : IAuthenticationService
{
    private readonly HttpClient _httpClient;
    private readonly ISettingsService _settingsService;
    private readonly ISubscriptionService _subscriptionService;

    /// <summary>
    /// Signed in means an access token is stored; its expiry is not checked and the refresh token
    /// is never used here.
    /// </summary>
    public bool IsAuthenticated => _settingsService.AuthToken is not null;

    public bool CanAddDevices => _subscriptionService.CanAddDevices;

    public User? CurrentUser => _settingsService.CurrentUser;

    public SubscriptionStatus? Subscription => _subscriptionService.CurrentSubscription;

    public event EventHandler? AuthenticationChanged;

    public AuthenticationService(HttpClient httpClient, ISettingsService settingsService, ISubscriptionService subscriptionService)
    {
        _httpClient = httpClient;
        _settingsService = settingsService;
        _subscriptionService = subscriptionService;
        _httpClient.BaseAddress = new Uri(Constants.ApiBaseUrl);
        _httpClient.DefaultRequestHeaders.Add("X-App-Version", Constants.AppVersion);
        // The device id header is fixed when the client is created, so changing the device id
        // later has no effect on requests from this instance.
        _httpClient.DefaultRequestHeaders.Add("X-Device-Id", _settingsService.DeviceId);
        _httpClient.DefaultRequestHeaders.Add("User-Agent", $"VeldaLia/{Constants.AppVersion}");
    }

    public async Task<User?> LoginAsync(string email, string password)
    {
        var response = await _httpClient.PostAsJsonAsync("/api/auth/login", new
        {
            email,
            password
        });

        // On failure the reason goes into LastError and null is returned; the caller has to read
        // LastError to show it.
        if (!response.IsSuccessStatusCode)
        {
            try
            {
                var error = await response.Content.ReadFromJsonAsync<ErrorResponse>();
                _settingsService.LastError = error?.Error ?? "Ошибка входа";
            }
            catch
            {
                _settingsService.LastError = $"HTTP {(int)response.StatusCode}: {response.ReasonPhrase}";
            }
            return null;
        }

        try
        {
            return ProcessAuthResponse(await response.Content.ReadAsStringAsync());
        }
        catch (Exception ex)
        {
            _settingsService.LastError = $"Ошибка обработки ответа: {ex.Message}";
            return null;
        }
    }

    public async Task<User?> RegisterAsync(string email, string password)
    {
        var response = await _httpClient.PostAsJsonAsync("/api/auth/register", new
        {
            email,
            password
        });

        if (!response.IsSuccessStatusCode)
        {
            try
            {
                var error = await response.Content.ReadFromJsonAsync<ErrorResponse>();
                _settingsService.LastError = error?.Error ?? "Ошибка регистрации";
            }
            catch
            {
                _settingsService.LastError = $"HTTP {(int)response.StatusCode}: {response.ReasonPhrase}";
            }
            return null;
        }

        try
        {
            return ProcessAuthResponse(await response.Content.ReadAsStringAsync());
        }
        catch (Exception ex)
        {
            _settingsService.LastError = $"Ошибка обработки ответа: {ex.Message}";
            return null;
        }
    }

    /// <summary>
    /// No server call is made; signing out only forgets local credentials and the subscription,
    /// then notifies listeners.
    /// </summary>
    public Task LogoutAsync()
    {
        _settingsService.AuthToken = null;
        _settingsService.RefreshToken = null;
        _settingsService.CurrentUser = null;
        _httpClient.DefaultRequestHeaders.Authorization = null;
        _subscriptionService.Clear();
        AuthenticationChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    public async Task<bool> RefreshSubscriptionAsync()
    {
        if (!IsAuthenticated)
            return false;

        try
        {
            // The Authorization header is set again before every request because
            // DefaultRequestHeaders is shared and LogoutAsync clears it.
            _httpClient.DefaultRequestHeaders.Authorization = new("Bearer", _settingsService.AuthToken);

            var response = await _httpClient.GetAsync("/api/subscription/status");
            if (!response.IsSuccessStatusCode)
                return false;

            var status = await response.Content.ReadFromJsonAsync<SubscriptionStatus>();
            _subscriptionService.UpdateSubscription(status);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public async Task<List<DeviceInfo>> GetDevicesAsync()
    {
        var devices = new List<DeviceInfo>();
        
        if (!IsAuthenticated)
            return devices;

        try
        {
            _httpClient.DefaultRequestHeaders.Authorization = new("Bearer", _settingsService.AuthToken);
            
            var response = await _httpClient.GetAsync("/api/subscription/devices");
            if (!response.IsSuccessStatusCode)
                return devices;

            var result = await response.Content.ReadFromJsonAsync<DevicesResponse>();
            if (result?.Devices is not null)
                devices.AddRange(result.Devices);
            
            return devices;
        }
        catch
        {
            // Network and parse failures both produce an empty list, which looks the same as an
            // account with no devices.
            return devices;
        }
    }

    public async Task<(int Connected, int Max)> GetConnectedDevicesCountAsync()
    {
        var devices = await GetDevicesAsync();
        var connected = devices.Count(d => d.IsConnected);
        // The limit is always 3 regardless of subscription, so MaxDevices in the view model never
        // changes from its default.
        return (connected, 3);
    }

    public async Task<bool> SendHeartbeatAsync(string vpnIp, string? interfaceName = null)
    {
        if (!IsAuthenticated)
            return false;

        try
        {
            _httpClient.DefaultRequestHeaders.Authorization = new("Bearer", _settingsService.AuthToken);
            
            var deviceId = _settingsService.DeviceId;
            
            var response = await _httpClient.PostAsJsonAsync("/api/subscription/heartbeat", new
            {
                deviceId,
                vpnIp,
                interfaceName
            });

            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    public async Task<bool> DisconnectAsync()
    {
        if (!IsAuthenticated)
            return false;

        try
        {
            _httpClient.DefaultRequestHeaders.Authorization = new("Bearer", _settingsService.AuthToken);
            
            var deviceId = _settingsService.DeviceId;
            
            var response = await _httpClient.PostAsJsonAsync("/api/subscription/disconnect", new
            {
                deviceId
            });

            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    private User? ProcessAuthResponse(string json)
    {
        var result = JsonSerializer.Deserialize<AuthResponse>(json);
        // A JSON body of literal null yields null without raising AuthenticationChanged; malformed
        // JSON throws to the caller, which records it in LastError.
        if (result is null) return null;

        _settingsService.AuthToken = result.AccessToken;
        _settingsService.RefreshToken = result.RefreshToken;
        _settingsService.CurrentUser = result.User;

        // The header is set before listeners are notified, so anything reacting to
        // AuthenticationChanged can make authorised calls straight away.
        _httpClient.DefaultRequestHeaders.Authorization = new("Bearer", result.AccessToken);

        // The current subscription is left as it is when the response carries none.
        if (result.Subscription is not null)
            _subscriptionService.UpdateSubscription(result.Subscription);

        AuthenticationChanged?.Invoke(this, EventArgs.Empty);
        return result.User;
    }
}
