using VeldaLia.Core;

namespace VeldaLia.ViewModels;

/// <summary>
/// Host that upsell cards call back into.
/// </summary>
internal interface IUpsellHost
{
    Task<string> CheckoutUrlAsync(string plan);

    Task<bool> RefreshPaidAsync();

    void ReportUpsell(UpsellEvent ev);

    void CloseUpsell(UpsellCardViewModel card);

    void OpenVpnPlus(UpsellCardViewModel card);

    void OpenPlans(UpsellCardViewModel card);

    void ConnectHere();

    void OpenLink(string url);
}

/// <summary>
/// First-run onboarding path.
/// </summary>
public enum OnboardingFlow
{
    /// <summary>
    /// Free is the default value, since it is the first member.
    /// </summary>
    Free,
    Pro
}

/// <summary>
/// Layout selector for the onboarding modal.
/// </summary>
public enum OnboardingPhase
{
    /// <summary>
    /// Deciding comes first, so it is the default until a path is chosen.
    /// </summary>
    Deciding,
    Free,
    Pro
}

/// <summary>
/// Selects which page of the upsell card is shown.
/// </summary>
public enum UpsellPage
{
    Prompt,
    Comparison,
    Awaiting
}

/// <summary>
/// Strength tier of a password.
/// </summary>
public enum PasswordStrengthLevel
{
    /// <summary>
    /// Members run from weakest to strongest (0 to 4). Reordering them changes their numeric values
    /// and any ordering comparisons.
    /// </summary>
    Empty,
    Weak,
    Fair,
    Strong,
    Excellent
}
