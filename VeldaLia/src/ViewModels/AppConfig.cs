namespace VeldaLia.ViewModels;

public static class AppConfig
{
    /// <summary>
    /// This is settable, so any assignment changes the endpoint for every later reader. It starts
    /// from VELDALIA_API_URL, the setting the service reads too, and defaults to the host
    /// PinnedHttp checks.
    /// </summary>
    public static string ApiUrl { get; set; } =
        Environment.GetEnvironmentVariable("VELDALIA_API_URL") is { Length: > 0 } url ? url : "https://api.vpn.example";
}
