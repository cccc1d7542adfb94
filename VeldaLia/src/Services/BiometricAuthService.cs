using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Windows.Security.Credentials.UI;

namespace VeldaLia.Services;

/// <summary>Windows Hello user verification (face, fingerprint or PIN).</summary>
public static class BiometricAuthService
{
    /// <summary>
    /// Shows the Windows Hello prompt over this app's window; true only when the user verified.
    /// </summary>
    public static async Task<bool> AuthenticateAsync(string prompt)
    {
        try
        {
            var window = Process.GetCurrentProcess().MainWindowHandle;
            // Owned by the app's window the prompt comes to the front; with the window hidden in
            // the tray there is no owner to give it.
            var result = window != IntPtr.Zero
                ? await UserConsentVerifierInterop.RequestVerificationForWindowAsync(window, prompt)
                : await UserConsentVerifier.RequestVerificationAsync(prompt);
            return result == UserConsentVerificationResult.Verified;
        }
        catch (Exception ex)
        {
            Logger.Warn("Windows Hello verification failed: " + ex.Message);
            return false;
        }
    }
}
