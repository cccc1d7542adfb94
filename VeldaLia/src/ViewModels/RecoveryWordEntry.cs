using CommunityToolkit.Mvvm.ComponentModel;

namespace VeldaLia.ViewModels;

/// <summary>
/// One numbered word box of the recovery-key entry, surfaced as its own field so it can be bound.
/// </summary>
public partial class RecoveryWordEntry : ObservableObject
{
    /// <summary>1-based position of this word within the key, as shown next to its box.</summary>
    public int Position { get; }

    /// <summary>
    /// The toolkit generates a notifying Value property from this field.
    /// </summary>
    [ObservableProperty]
    private string _value = "";

    /// <summary>
    /// The position is stored as given; no range is checked here.
    /// </summary>
    public RecoveryWordEntry(int position)
    {
        Position = position;
    }
}
