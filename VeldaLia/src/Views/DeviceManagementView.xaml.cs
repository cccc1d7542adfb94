/*
 * Value converters and code-behind for the device management view. The view class moves keyboard
 * focus into a dialog each time that dialog becomes visible. Three converters are used by
 * bindings: a boolean inverter, a formatter that turns a UTC timestamp string into "last active"
 * text, and a converter that turns two numbers into a frozen arc geometry for a 40-unit ring
 * gauge. None of the converters keeps state between calls, and none supports converting back
 * except the boolean inverter.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Automation;

namespace VeldaLia.Views
{
    public class InverseBoolConverter : IValueConverter
    {
        /// <summary>
        /// A value that is not a bool becomes true here, and false in ConvertBack.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
            value is bool b ? !b : true;
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
            value is bool b ? !b : false;
    }

    public partial class DeviceManagementView : UserControl
    {
        public DeviceManagementView()
        {
            InitializeComponent();
        }

        // Move focus into a dialog when it opens (IsVisibleChanged fires on show/hide) so
        // keyboard and screen-reader users land in it instead of on the view behind, starting
        // at the dialog's first control.
        private void Dialog_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is true && sender is UIElement element)
                element.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
        }
    }

    // "47m ago" / "3h ago" / "2d ago" from a UTC timestamp string.
    public class LastSeenToTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Null, non-string or blank input shows no text at all.
            if (value is not string text || string.IsNullOrWhiteSpace(text)) return "";
            // A timestamp with no offset is read as UTC. A parsed year of 1 or earlier (a default
            // DateTime value) is treated as "never seen", so nothing is shown.
            if (!DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                    out var seen) || seen.Year <= 1) return "";

            var span = DateTimeOffset.UtcNow - seen;
            // A timestamp slightly in the future, for example from clock skew, is clamped to zero
            // and reads "just now".
            if (span < TimeSpan.Zero) span = TimeSpan.Zero;

            string ago;
            // Each unit is truncated by the int cast, so 90 minutes (TotalHours 1.5) gives "1h
            // ago". At 30 days or more the text switches to an absolute local date: abbreviated
            // month, day and year.
            if (span.TotalSeconds < 60) ago = "just now";
            else if (span.TotalMinutes < 60) ago = $"{(int)span.TotalMinutes}m ago";
            else if (span.TotalHours < 24) ago = $"{(int)span.TotalHours}h ago";
            else if (span.TotalDays < 30) ago = $"{(int)span.TotalDays}d ago";
            else return $"Last active: {seen.LocalDateTime:MMM d, yyyy}";

            return $"Last active: {ago}";
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
    }

    // Circular gauge progress arc: the first value as a fraction of the second, drawn
    // clockwise from the top of a fixed-size ring.
    public class DeviceRingConverter : IMultiValueConverter
    {
        private const double Size = 40, Thickness = 4;

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var active = ToDouble(values, 0);
            var max = ToDouble(values, 1);
            // A max of zero or less yields no arc, which also avoids dividing by zero. The
            // fraction is then clamped to 0..1.
            if (max <= 0) return Geometry.Empty;
            var frac = Math.Max(0d, Math.Min(1d, active / max));
            if (frac <= 0) return Geometry.Empty;

            // r = 20 - 2 = 18. A stroke 4 wide centred on that radius stays inside the 40x40 box.
            const double cx = Size / 2, cy = Size / 2, r = Size / 2 - Thickness / 2;
            // An ArcSegment whose end equals its start draws nothing, so a full ring stops just
            // short of 360. For example, 3 of 4 gives a 270-degree sweep, ending at 180 degrees
            // (the left point, 2,20), with isLargeArc true.
            var sweepDeg = frac >= 1 ? 359.999 : frac * 360;
            // The y axis points down, so -90 degrees is the top of the ring, (20,2).
            var start = PointOnCircle(cx, cy, r, -90);
            var end = PointOnCircle(cx, cy, r, -90 + sweepDeg);

            var figure = new PathFigure { StartPoint = start, IsClosed = false };
            figure.Segments.Add(new ArcSegment(end, new System.Windows.Size(r, r), 0, sweepDeg > 180, SweepDirection.Clockwise, true));
            var g = new PathGeometry();
            g.Figures.Add(figure);
            // Freezing makes the geometry read-only, so it can be shared and rendered without
            // change tracking.
            g.Freeze();
            return g;
        }

        private static Point PointOnCircle(double cx, double cy, double r, double angleDeg)
        {
            var a = angleDeg * Math.PI / 180;
            return new Point(cx + r * Math.Cos(a), cy + r * Math.Sin(a));
        }
        /// <summary>
        /// A missing index, a null value or an unparsable value all count as 0. Parsing uses the
        /// current culture.
        /// </summary>
        private static double ToDouble(object[] v, int i) =>
            i < v.Length && v[i] != null && double.TryParse(v[i].ToString(), out var d) ? d : 0;
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
    }
}
