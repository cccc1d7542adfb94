using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace VeldaLia.Helpers;

/// <summary>
/// Exponential-decay smooth scrolling for <see cref="ScrollViewer"/>,
/// attached via SmoothScroll.Enabled="True". Only the mouse wheel is smoothed.
///
/// Honors Windows' "Animate controls and elements inside windows"
/// accessibility setting (<see cref="SystemParameters.ClientAreaAnimation"/>):
/// when off, wheel scrolling falls back to instant notched jumps.
/// </summary>
public static class SmoothScroll
{
    /// <summary>
    /// Per-scroller animation state, held in a dictionary keyed by the
    /// ScrollViewer. Entries are removed when the animation settles or
    /// the ScrollViewer is stopped (unloaded, hidden, disabled).
    /// </summary>
    private sealed class State
    {
        /// <summary>
        /// Target is where the wheel wants to go. Current is the animated offset as a double, so
        /// fractional progress is not lost between frames.
        /// </summary>
        public double Target;
        public double Current;
        public TimeSpan LastFrame;
        public bool Ticking;
        public EventHandler? Tick;
    }

    /// <summary>
    /// Guarded by lock because the dictionary is static. Its entry count also decides when the
    /// process-wide SystemParameters subscription exists.
    /// </summary>
    private static readonly Dictionary<ScrollViewer, State> States = new();

    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached(
            "Enabled", typeof(bool), typeof(SmoothScroll),
            new PropertyMetadata(false, OnEnabledChanged));

    public static void SetEnabled(DependencyObject d, bool value)
        => d.SetValue(EnabledProperty, value);

    public static bool GetEnabled(DependencyObject d)
        => (bool)d.GetValue(EnabledProperty);

    // Pixels moved per 120-delta wheel notch, the time constant of the
    // exponential approach, and the distance below which the animation
    // snaps to its target.
    private const double PixelsPerNotch = 48.0;
    private const double TimeConstantMs = 22.0;
    private const double SnapEpsilon = 0.4;

    /// <summary>
    /// Stops any running animation and jumps the scroller to the top.
    /// </summary>
    public static void ScrollToTop(ScrollViewer sv)
    {
        Stop(sv);
        sv.ScrollToVerticalOffset(0);
    }

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ScrollViewer sv) return;

        // Unsubscribe / Subscribe semantics
        sv.PreviewMouseWheel -= OnPreviewMouseWheel;

        if (!(bool)e.NewValue)
        {
            Stop(sv);
            return;
        }

        sv.PreviewMouseWheel += OnPreviewMouseWheel;
    }

    // An unloaded or hidden ScrollViewer stops animating.
    private static void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (sender is ScrollViewer sv) Stop(sv);
    }

    private static void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is ScrollViewer sv && e.NewValue is bool visible && !visible) Stop(sv);
    }

    // Turning the system "Animate controls and elements" setting off while a
    // scroll is in flight jumps every animating ScrollViewer to its target
    // and stops the animation.
    private static void OnSystemParametersChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(SystemParameters.ClientAreaAnimation)) return;
        if (SystemParameters.ClientAreaAnimation) return;

        KeyValuePair<ScrollViewer, State>[] entries;
        lock (States) entries = States.ToArray();

        foreach (var (sv, state) in entries)
        {
            // Clamped because ScrollableHeight may have shrunk since the target was set.
            sv.ScrollToVerticalOffset(Math.Clamp(state.Target, 0, sv.ScrollableHeight));
            Stop(sv);
        }
    }

    private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // An inner scroller that already handled the wheel keeps the outer one still. Handling it
        // here stops the default scroll from also moving the view.
        if (sender is not ScrollViewer sv || e.Handled) return;
        // The preview reaches the outer scroller first, so a scrollable inner one under the mouse
        // is left the wheel.
        for (var d = e.OriginalSource as DependencyObject; d is not null && d != sv; d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
            if (d is ScrollViewer { ScrollableHeight: > 0 }) return;
        Scroll(sv, e.Delta);
        e.Handled = true;
    }

    public static void Scroll(ScrollViewer sv, int delta)
    {
        // A hidden or non-scrollable viewer abandons any animation rather than accumulating a
        // target it cannot reach.
        if (!sv.IsVisible || sv.ScrollableHeight <= 0)
        {
            Stop(sv);
            return;
        }

        if (!SystemParameters.ClientAreaAnimation)
        {
            Stop(sv);
            // One 120-unit notch moves 48 px. A delta of -240 (two notches down) adds 96 to the
            // offset.
            sv.ScrollToVerticalOffset(Math.Clamp(
                sv.VerticalOffset - delta / 120.0 * PixelsPerNotch,
                0, sv.ScrollableHeight));
            return;
        }

        State? state;
        lock (States)
        {
            // Settle removes the state on every stop, so a new animation always re-registers here.
            // The static watcher is added only on the first entry.
            if (!States.TryGetValue(sv, out state))
            {
                // First registration starts the process-wide accessibility
                // watcher (one static subscription for every ScrollViewer).
                if (States.Count == 0)
                    SystemParameters.StaticPropertyChanged += OnSystemParametersChanged;

                state = new State { Target = sv.VerticalOffset };
                States[sv] = state;
                sv.Unloaded += OnUnloaded;
                sv.IsVisibleChanged += OnIsVisibleChanged;
            }
        }

        // (Re)start from rest when no animation is running.
        if (!state.Ticking)
        {
            // From rest, the animation restarts at the real offset, so scrolls made by other means
            // (scrollbar drag, keyboard) are not undone.
            state.Current = sv.VerticalOffset;
            state.Target = state.Current;
            state.LastFrame = TimeSpan.Zero;
        }

        // During a running animation, notches add onto the pending target rather than the current
        // offset, so fast wheel spins accumulate.
        state.Target = Math.Clamp(
            state.Target - delta / 120.0 * PixelsPerNotch,
            0, sv.ScrollableHeight);

        // Only one Rendering handler per scroller. Later notches just move the target the running
        // handler chases.
        if (state.Ticking) return;
        state.Ticking = true;
        state.Tick = (_, args) => Step(sv, state, args);
        CompositionTarget.Rendering += state.Tick;
    }

    private static void Step(ScrollViewer sv, State state, EventArgs args)
    {
        // RenderingEventArgs.RenderingTime is the frame time; this runs
        // once per rendered frame.
        TimeSpan now = args is RenderingEventArgs r ? r.RenderingTime : TimeSpan.Zero;
        // The first frame has no previous time and assumes 16 ms. Clamping to 1–64 ms keeps a
        // stalled frame from jumping the whole distance at once.
        double dtMs = state.LastFrame == TimeSpan.Zero ? 16.0 : (now - state.LastFrame).TotalMilliseconds;
        state.LastFrame = now;
        dtMs = Math.Clamp(dtMs, 1.0, 64.0);

        // Scrollable height can change mid-flight (more content arrived):
        // re-clamp so we never animate toward an off-screen offset.
        double target = Math.Clamp(state.Target, 0, sv.ScrollableHeight);
        state.Target = target;

        // Frame-rate independent exponential approach. At 16 ms each frame covers 1 − e^(−16/22) ≈
        // 52% of the remaining gap.
        state.Current += (target - state.Current) * (1.0 - Math.Exp(-dtMs / TimeConstantMs));

        // Below 0.4 px the remaining motion is invisible. Snapping ends the animation instead of
        // decaying forever.
        if (Math.Abs(target - state.Current) < SnapEpsilon)
        {
            state.Current = target;
            sv.ScrollToVerticalOffset(target);
            Settle(sv, state);
            return;
        }

        sv.ScrollToVerticalOffset(state.Current);
    }

    private static void Settle(ScrollViewer sv, State state)
    {
        if (state.Tick is not null) CompositionTarget.Rendering -= state.Tick;
        state.Tick = null;
        state.Ticking = false;
        sv.Unloaded -= OnUnloaded;
        sv.IsVisibleChanged -= OnIsVisibleChanged;
        // Stop calls this while already holding the lock. The Monitor lock is re-entrant on the
        // same thread, so this nested lock does not deadlock.
        lock (States)
        {
            States.Remove(sv);
            if (States.Count == 0)
                SystemParameters.StaticPropertyChanged -= OnSystemParametersChanged;
        }
    }

    private static void Stop(ScrollViewer sv)
    {
        lock (States)
        {
            if (States.TryGetValue(sv, out var state))
                Settle(sv, state);
        }
    }
}
