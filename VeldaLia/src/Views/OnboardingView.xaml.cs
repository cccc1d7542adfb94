/*
 * Animates a progress bar and two backdrop layers toward values held by an OnboardingViewModel.
 * When the data context changes, the view unsubscribes from the previous model, subscribes to the
 * new one and snaps the three controls to its current values. Later property changes animate the
 * controls, or set them at once when client-area animation is turned off in system settings.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using VeldaLia.ViewModels;

namespace VeldaLia.Views;

public partial class OnboardingView : UserControl
{
    private static readonly Duration BarDuration = new(TimeSpan.FromMilliseconds(300));

    private static readonly Duration BackdropDuration = new(TimeSpan.FromMilliseconds(450));

    /// <summary>
    /// The model currently subscribed to, kept so that Detach removes the handler from the same
    /// instance.
    /// </summary>
    private OnboardingViewModel? _observed;

    public OnboardingView()
    {
        InitializeComponent();

        DataContextChanged += OnDataContextChanged;
        // Unsubscribing on unload means the model's PropertyChanged event no longer holds a
        // reference to this view after it leaves the tree.
        Unloaded += (_, _) => Detach();
    }

    private void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        Detach();

        if (e.NewValue is not OnboardingViewModel viewModel)
        {
            return;
        }

        _observed = viewModel;
        viewModel.PropertyChanged += OnViewModelPropertyChanged;

        // Starting values are set directly rather than animated, so a new context does not sweep
        // from stale values; an earlier animation goes first, since its held end value would hide them.
        Bar.BeginAnimation(RangeBase.ValueProperty, null);
        Haze.BeginAnimation(OpacityProperty, null);
        Wash.BeginAnimation(OpacityProperty, null);
        Bar.Value = viewModel.Progress;
        Haze.Opacity = viewModel.HazeOpacity;
        Wash.Opacity = viewModel.WashOpacity;
    }

    private void Detach()
    {
        if (_observed is null)
        {
            return;
        }

        _observed.PropertyChanged -= OnViewModelPropertyChanged;
        _observed = null;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not OnboardingViewModel viewModel)
        {
            return;
        }

        // A null or empty property name means every property may have changed, so all three
        // targets are refreshed.
        var resetAll = string.IsNullOrEmpty(e.PropertyName);

        if (resetAll || e.PropertyName == nameof(OnboardingViewModel.Progress))
        {
            AnimateTo(Bar, RangeBase.ValueProperty, viewModel.Progress, BarDuration);
        }

        if (resetAll || e.PropertyName == nameof(OnboardingViewModel.HazeOpacity))
        {
            AnimateTo(Haze, OpacityProperty, viewModel.HazeOpacity, BackdropDuration);
        }

        if (resetAll || e.PropertyName == nameof(OnboardingViewModel.WashOpacity))
        {
            AnimateTo(Wash, OpacityProperty, viewModel.WashOpacity, BackdropDuration);
        }
    }

    private static void AnimateTo(UIElement element, DependencyProperty property, double to, Duration duration)
    {
        if (!SystemParameters.ClientAreaAnimation)
        {
            // The running animation is removed first, because its held value would otherwise
            // override the value set next.
            element.BeginAnimation(property, null);
            element.SetValue(property, to);
            return;
        }

        // With no From value, the animation starts from the current animated value, so a new
        // change takes over smoothly from one still in progress.
        var animation = new DoubleAnimation(to, duration)
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
        };

        element.BeginAnimation(property, animation);
    }
}
