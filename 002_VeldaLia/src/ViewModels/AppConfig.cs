namespace VeldaLia.ViewModels;

public static class AppConfig
{
    /// <summary>
    /// This is settable, so any assignment changes the endpoint for every later reader.
    /// </summary>
    public static string ApiUrl { get; set; } = "https://api.vpnservice.example:8443";
}
