using System.Windows;
using System.Windows.Controls;

namespace VeldaLia.Helpers;

public static class UiProps
{
    // Attached corner radius for control templates.
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.RegisterAttached(
            "CornerRadius", typeof(CornerRadius), typeof(UiProps),
            new FrameworkPropertyMetadata(new CornerRadius(6)));

    public static CornerRadius GetCornerRadius(DependencyObject o) => (CornerRadius)o.GetValue(CornerRadiusProperty);
    public static void SetCornerRadius(DependencyObject o, CornerRadius value) => o.SetValue(CornerRadiusProperty, value);

    /// <summary>
    /// True → focus + select-all the attached TextBox when the value turns true.
    /// </summary>
    public static readonly DependencyProperty FocusWhenProperty =
        DependencyProperty.RegisterAttached(
            "FocusWhen", typeof(bool), typeof(UiProps),
            new PropertyMetadata(false, OnFocusWhenChanged));

    public static bool GetFocusWhen(DependencyObject o) => (bool)o.GetValue(FocusWhenProperty);
    public static void SetFocusWhen(DependencyObject o, bool value) => o.SetValue(FocusWhenProperty, value);

    private static void OnFocusWhenChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
    {
        // Only a change to true acts. The value must go false and back to true to refocus.
        if (o is not TextBox box || !(bool)e.NewValue) return;
        // Deferred to Loaded priority so the TextBox is in the visual tree
        // when it takes focus.
        box.Dispatcher.BeginInvoke(() =>
        {
            box.Focus();
            box.SelectAll();
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }
}
