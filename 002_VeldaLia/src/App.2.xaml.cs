using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using VeldaLia.Services;
using VeldaLia.ViewModels;

namespace VeldaLia;

public partial class App : Application
{
    public static IServiceProvider Services { get; private set; } = null!;
    public static IThemeService ThemeService { get; private set; } = null!;

    /// <summary>
    /// Order matters: the container must exist before any service is resolved, and the saved theme
    /// is applied before the main window is created so it opens already themed.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        var services = new ServiceCollection();
        ConfigureServices(services);
        Services = services.BuildServiceProvider();

        ThemeService = Services.GetRequiredService<IThemeService>();
        ThemeService.LoadSavedTheme();

        var tray = Services.GetRequiredService<ITrayService>();
        tray.Initialize();

        // Exception handling is set up only after the tray and the theme, so failures while
        // resolving those services are not routed through the logger.
        var logger = Services.GetRequiredService<ILogger>();
        ExceptionHandler.Initialize(logger);

        var mainWindow = Services.GetRequiredService<MainWindow>();
        // The window is assigned as the application's main window but not shown here.
        MainWindow = mainWindow;

        base.OnStartup(e);
    }

    private static void ConfigureServices(IServiceCollection services)
    {
        // Registers the encryption services that SettingsService can depend on, so it comes before
        // the settings registration.
        services.AddDpapiEncryption();
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<ILogger, FileLogger>();
        services.AddSingleton<IThemeService, ThemeService>();
        // AddHttpClient registers a transient typed client, while AuthViewModel keeps the instance
        // it was given, so this client and its headers live as long as that view model.
        services.AddHttpClient<IAuthenticationService, AuthenticationService>();
        services.AddSingleton<ISubscriptionService, SubscriptionService>();
        services.AddHttpClient<IApiClient, ApiClient>();
        services.AddSingleton<ITrayService, TrayService>();
        services.AddSingleton<IConnectionService, ConnectionService>();

        services.AddSingleton<MainViewModel>();
        services.AddSingleton<MainWindow>();
    }
}
