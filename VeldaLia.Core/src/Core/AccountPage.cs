namespace VeldaLia.Core;

/// <summary>The web account page, where deleting an account is confirmed.</summary>
public static class AccountPage
{
    public const string BaseUrl = "https://app.vpnservice.example/account";

    /// <summary>The page for this account; with no email the sign-in form asks for one.</summary>
    public static string For(string? email) => string.IsNullOrWhiteSpace(email)
        ? BaseUrl
        : $"{BaseUrl}?email={Uri.EscapeDataString(email.Trim())}";
}
