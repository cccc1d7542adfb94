namespace VeldaLia.Views;

/// <summary>
/// Choice made when the user closes the desktop window.
/// </summary>
public enum ExitChoice
{
    /// <summary>
    /// Cancel is the default value, since it is the first member.
    /// </summary>
    Cancel,
    MinimizeToTray,
    Quit
}
