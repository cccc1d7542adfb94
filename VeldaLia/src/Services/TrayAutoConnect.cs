namespace VeldaLia.Services;

/// <summary>The auto-connect modes the tray and settings compare against.</summary>
public static class TrayAutoConnect
{
    public const string Off = "Off";
}
