using CommunityToolkit.Mvvm.ComponentModel;
using VeldaLia.Models;

namespace VeldaLia.ViewModels;

/// <summary>
/// Single row in the Account window passkey list. Holds the user's editable
/// display name draft.
/// </summary>
public partial class PasskeyRow : ObservableObject
{
    public PasskeyRow(PasskeyInfo info)
    {
        Info = info;
        // The draft starts from the stored name; editing it never changes Info.
        DraftName = info.Name;
    }

    public PasskeyInfo Info { get; }

    /// <summary>
    /// These flags only track UI state for this row.
    /// </summary>
    [ObservableProperty] private bool _isPendingRemoval;
    [ObservableProperty] private bool _isPendingRename;
    [ObservableProperty] private string _draftName;
}
