/*
 * Code-behind for a tray panel that switches between a dashboard and a searchable server list, and
 * shows a card minimap framed on the view model's map country. Loaded subscribes to system
 * animation changes, builds the server views, shows the dashboard and hooks the view model;
 * Unloaded undoes the subscriptions and clears the servers-visible flag. View-model property
 * changes re-frame the map while the control is visible. Each time the popover is shown again, it
 * resets to the dashboard and snaps the map. A generation counter keeps stale panel-animation
 * callbacks from undoing a newer transition.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using VeldaLia.Helpers;
using VeldaLia.ViewModels;

namespace VeldaLia.Views.Tray;

public partial class TrayPopover : UserControl
{
    /// <summary>
    /// Length and easing of the slide and fade between the dashboard and server panels.
    /// </summary>
    private static readonly Duration TabDuration = new Duration(TimeSpan.FromMilliseconds(250));
    private static readonly IEasingFunction TabEase = new QuarticEase { EasingMode = EasingMode.EaseOut };

    // Card minimap: framed on the connected country, otherwise on the whole world.
    private const double CardCorner = 12;
    /// <summary>
    /// The country's bounding box is scaled to fill 62% of the card along whichever axis fits
    /// tighter.
    /// </summary>
    private const double MapFitFraction = 0.62;
    /// <summary>
    /// Zoom is capped at width / MapMinSpan, so a 280-wide card never zooms past 20 and always
    /// spans at least 14 map units.
    /// </summary>
    private const double MapMinSpan = 14;
    private static readonly Duration MapFlight = new Duration(TimeSpan.FromMilliseconds(1400));
    /// <summary>
    /// If a chained flight would have less than this left, the full MapFlight duration is used
    /// instead.
    /// </summary>
    private static readonly TimeSpan MapMinFlight = TimeSpan.FromMilliseconds(150);
    private static readonly IEasingFunction MapEase = new CubicEase { EasingMode = EasingMode.EaseInOut };
    /// <summary>
    /// True from the start of an animated map move until the ScaleX animation completes;
    /// _mapFlightEnd is its expected UTC end time.
    /// </summary>
    private bool _mapFlying;
    private DateTime _mapFlightEnd;

    private System.ComponentModel.ICollectionView? _serversView;
    private System.ComponentModel.ICollectionView? _favoritesView;
    private bool _showingServers;
    /// <summary>
    /// Bumped by every Transition call; completion handlers compare against it to detect that they
    /// were superseded.
    /// </summary>
    private int _transitionGeneration;
    /// <summary>
    /// The view model last told that the server list is visible, kept so it can be told false when
    /// the list leaves view.
    /// </summary>
    private MainViewModel? _visibleServersViewModel;
    private MainViewModel? _subscribedViewModel;

    public TrayPopover()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            // Follow the system animation setting so running flights stop when it is turned off.
            SystemParameters.StaticPropertyChanged -= OnSystemParametersChanged;
            SystemParameters.StaticPropertyChanged += OnSystemParametersChanged;
            BuildServersView();
            ShowDashboard(animated: false);
            HookViewModel();
        };
        IsVisibleChanged += OnIsVisibleChanged;
        Unloaded += (_, _) =>
        {
            SystemParameters.StaticPropertyChanged -= OnSystemParametersChanged;
            UnhookViewModel();
            // Unloading takes the list off screen, so the flag is cleared directly.
            _visibleServersViewModel?.SetServersVisible(false);
            _visibleServersViewModel = null;
        };
        DataContextChanged += (_, _) =>
        {
            HookViewModel();
            UpdateServersVisibility();
            // Before loading, the Loaded handler builds the views itself.
            if (IsLoaded)
                BuildServersView();
        };
    }

    /// <summary>Subscribes to the view-model changes that move the card map.</summary>
    private void HookViewModel()
    {
        UnhookViewModel();
        // Does nothing until loaded; the Loaded handler calls this again.
        if (!IsLoaded || DataContext is not MainViewModel vm) return;

        _subscribedViewModel = vm;
        vm.PropertyChanged += OnViewModelPropertyChanged;
        // Snaps to the current country without a flight.
        MoveCardMap(animate: false);
    }

    private void UnhookViewModel()
    {
        if (_subscribedViewModel is not null)
            _subscribedViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        _subscribedViewModel = null;
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Changes that arrive while hidden are skipped; OnIsVisibleChanged re-frames the map when
        // the popover is shown.
        if (IsVisible &&
            e.PropertyName is nameof(MainViewModel.IsConnected) or nameof(MainViewModel.IsConnectionBusy)
                or nameof(MainViewModel.MapCountryCode))
            MoveCardMap(animate: true);
    }

    /// <summary>Clip rounded to the card's own radius and re-frame the map for the new size.</summary>
    private void CardMap_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        CardMapHost.Clip = new RectangleGeometry(new Rect(e.NewSize), CardCorner, CardCorner);
        // A resize during a flight restarts it with the remaining time; otherwise the map snaps to
        // the new framing.
        MoveCardMap(animate: _mapFlying);
    }

    /// <summary>Frames the card on the country, or on the whole world when there is none.</summary>
    private void MoveCardMap(bool animate)
    {
        double width = CardMapHost.ActualWidth;
        double height = CardMapHost.ActualHeight;
        // Before layout the host has no size, so framing would divide by a near-zero span.
        if (width <= 1 || height <= 1) return;

        string? code = (DataContext as MainViewModel)?.MapCountryCode;
        // Animation also requires the control to be visible and the system client-area animation
        // setting to be on.
        animate = animate && IsVisible && SystemParameters.ClientAreaAnimation;

        Rect place = WorldOutline.CountryBox(code);
        var outline = WorldOutline.CountryGeometry(code);
        // With no geometry the previous outline stays in place; it is faded out below when the box
        // is empty.
        if (outline != null) CardMapCountry.Data = outline;

        // Frame the country's bounding box within MapFitFraction of the card (zoom capped so the
        // card spans at least MapMinSpan map units); with no country, show the whole world.
        double minZoom = Math.Max(width / WorldOutline.WorldWidth, height / WorldOutline.WorldHeight);
        // minZoom, computed above, is the larger of the two axis ratios, so the scaled world
        // covers the card in both directions.
        double zoom;
        Point center;
        if (place.IsEmpty)
        {
            zoom = minZoom;
            center = new Point(WorldOutline.WorldWidth / 2, WorldOutline.WorldHeight / 2);
        }
        else
        {
            // Example: a 300x200 card and a 30x20 box give min(300*0.62/30, 200*0.62/20) = 6.2.
            zoom = Math.Min(width * MapFitFraction / place.Width, height * MapFitFraction / place.Height);
            // Clamped between minZoom and width / MapMinSpan; a 2x2 box on a 300-wide card would
            // give 93, capped to about 21.4.
            zoom = Math.Max(Math.Min(zoom, width / MapMinSpan), minZoom);
            center = new Point(place.X + place.Width / 2, place.Y + place.Height / 2);
        }

        // Clamp pan so the map always covers the whole card.
        double panX = Math.Min(0, Math.Max(width - WorldOutline.WorldWidth * zoom, width / 2 - center.X * zoom));
        // Each pan centres the target (width/2 - center*zoom), then is clamped to the range from
        // width - world*zoom up to 0. Example: width 300, zoom 6.2, center.X 10 gives 88, clamped
        // to 0 so the world's left edge stays on the card edge.
        double panY = Math.Min(0, Math.Max(height - WorldOutline.WorldHeight * zoom, height / 2 - center.Y * zoom));

        // A new target while already flying reuses the remaining flight time, so hops chain into
        // one motion.
        Duration duration = MapFlight;
        if (animate)
        {
            // With no flight in progress this is zero, so the full 1400 ms is used.
            TimeSpan remaining = _mapFlying ? _mapFlightEnd - DateTime.UtcNow : TimeSpan.Zero;
            // Example: a new country 600 ms before the current flight lands flies for 600 ms; with
            // only 100 ms left it flies for 1400 ms.
            if (remaining > MapMinFlight) duration = new Duration(remaining);
            _mapFlying = true;
            _mapFlightEnd = DateTime.UtcNow + duration.TimeSpan;
        }
        // All five animations share duration and easing so they land together; only ScaleX carries
        // the callback that clears _mapFlying.
        Fly(CardMapZoom, ScaleTransform.ScaleXProperty, zoom, duration, animate, () => _mapFlying = false);
        Fly(CardMapZoom, ScaleTransform.ScaleYProperty, zoom, duration, animate);
        Fly(CardMapPan, TranslateTransform.XProperty, panX, duration, animate);
        Fly(CardMapPan, TranslateTransform.YProperty, panY, duration, animate);
        // The outline is shown at 0.4 opacity over a country and hidden for the world view.
        Fly(CardMapCountry, UIElement.OpacityProperty, place.IsEmpty ? 0 : 0.4, duration, animate);
    }

    private static void Fly(IAnimatable target, DependencyProperty property, double to, Duration duration, bool animate,
        Action? completed = null)
    {
        if (animate)
        {
            // No From value, so a new animation starts from wherever a running one has reached.
            var anim = new DoubleAnimation(to, duration) { EasingFunction = MapEase };
            if (completed != null) anim.Completed += (_, _) => completed();
            target.BeginAnimation(property, anim);
        }
        else
        {
            // Removing the animation first is required; otherwise the animated value would keep
            // hiding the local value set next.
            target.BeginAnimation(property, null);
            ((DependencyObject)target).SetValue(property, to);
        }
    }

    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        UpdateServersVisibility();

        // Hidden: both map and panels are put at their resting state.
        if (e.NewValue is not true)
        {
            // Settle the map and panels at rest while hidden instead of resuming a stale flight.
            _mapFlying = false;
            MoveCardMap(animate: false);
            FinishPanelTransition();
            return;
        }

        // Shown: server views are rebuilt, the dashboard is restored, and the map snaps without
        // flying.
        BuildServersView();
        ShowDashboard(animated: false);
        MoveCardMap(animate: false);
    }

    /// <summary>When the system turns client-area animation off, jumps running map and panel
    /// animations to their end state.</summary>
    private void OnSystemParametersChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Reacts only when client-area animation is switched off.
        if (e.PropertyName != nameof(SystemParameters.ClientAreaAnimation) || SystemParameters.ClientAreaAnimation) return;

        _mapFlying = false;
        MoveCardMap(animate: false);
        FinishPanelTransition();
    }

    private void FinishPanelTransition()
    {
        // Re-running Transition toward the current panel without animation settles both panels
        // immediately.
        Transition(_showingServers ? ServersPanel : DashboardPanel,
                  _showingServers ? DashboardPanel : ServersPanel,
                  0, animated: false);
    }

    private void ServersTab_Click(object sender, RoutedEventArgs e) => ShowServers(animated: true);

    private void BackToDashboard_Click(object sender, RoutedEventArgs e) => ShowDashboard(animated: true);

    private void ShowServers(bool animated)
    {
        // Repeat calls are ignored here, while ShowDashboard has no guard so it can always settle
        // the panels.
        if (_showingServers) return;
        _showingServers = true;
        UpdateServersVisibility();
        // Incoming slides from +40 to 0 while outgoing moves to -40; ShowDashboard mirrors this
        // with -40.
        Transition(ServersPanel, DashboardPanel, 40, animated);
    }

    private void ShowDashboard(bool animated)
    {
        _showingServers = false;
        UpdateServersVisibility();
        Transition(DashboardPanel, ServersPanel, -40, animated);
    }

    private void Transition(FrameworkElement incoming, FrameworkElement outgoing, double fromOffset, bool animated)
    {
        if (incoming is null || outgoing is null) return;

        int generation = ++_transitionGeneration;
        // A reversed popover can leave both panels animating at once; settle on the requested view.
        animated &= SystemParameters.ClientAreaAnimation;
        // Input is switched to the incoming panel up front, so the outgoing one cannot be clicked
        // during its fade.
        outgoing.IsEnabled = false;
        incoming.IsEnabled = true;
        incoming.Visibility = Visibility.Visible;
        // Running animations from an interrupted transition are cleared so both panels start from
        // their base values.
        incoming.BeginAnimation(OpacityProperty, null);
        outgoing.BeginAnimation(OpacityProperty, null);
        SetOffset(outgoing, 0);

        incoming.CacheMode = null;
        outgoing.CacheMode = null;

        if (!animated)
        {
            // Instant path: outgoing is hidden and incoming is shown fully opaque at its resting
            // offset.
            outgoing.Visibility = Visibility.Collapsed;
            incoming.BeginAnimation(OpacityProperty, null);
            incoming.Opacity = 1;
            SetOffset(incoming, 0);
            return;
        }

        // Each panel glides as a cached bitmap.
        SetOffset(incoming, fromOffset);
        incoming.Opacity = 0;
        incoming.CacheMode = new BitmapCache();
        outgoing.CacheMode = new BitmapCache();

        var incomingSlide = new DoubleAnimation(fromOffset, 0, TabDuration) { EasingFunction = TabEase };
        var incomingFade = new DoubleAnimation(0, 1, TabDuration) { EasingFunction = TabEase };
        var outgoingSlide = new DoubleAnimation(0, -fromOffset, TabDuration) { EasingFunction = TabEase };
        var outgoingFade = new DoubleAnimation(1, 0, TabDuration) { EasingFunction = TabEase };
        outgoingFade.Completed += (_, _) =>
        {
            // A newer transition may have made this panel the incoming one; collapsing it then
            // would blank the view.
            if (generation != _transitionGeneration) return;
            outgoing.Visibility = Visibility.Collapsed;
            outgoing.BeginAnimation(OpacityProperty, null);
            outgoing.Opacity = 1;
            SetOffset(outgoing, 0);
            outgoing.CacheMode = null;
        };
        incomingSlide.Completed += (_, _) =>
        {
            // The bitmap cache is dropped once the slide ends, so the panel renders live again.
            incoming.CacheMode = null;
        };

        // Panels without a TranslateTransform only fade.
        if (incoming.RenderTransform is TranslateTransform incomingTranslate)
            incomingTranslate.BeginAnimation(TranslateTransform.XProperty, incomingSlide);
        if (outgoing.RenderTransform is TranslateTransform outgoingTranslate)
            outgoingTranslate.BeginAnimation(TranslateTransform.XProperty, outgoingSlide);
        incoming.BeginAnimation(OpacityProperty, incomingFade);
        outgoing.BeginAnimation(OpacityProperty, outgoingFade);
    }

    private static void SetOffset(FrameworkElement element, double x)
    {
        if (element.RenderTransform is not TranslateTransform translate) return;
        // The animation is cleared so the assigned X takes effect.
        translate.BeginAnimation(TranslateTransform.XProperty, null);
        translate.X = x;
    }

    private void BuildServersView()
    {
        if (DataContext is not MainViewModel vm) return;

        // Two separate CollectionViewSource instances give two views over vm.Servers, each with
        // its own filter.
        _favoritesView = new CollectionViewSource { Source = vm.Servers }.View;
        _serversView = new CollectionViewSource { Source = vm.Servers }.View;

        if (_favoritesView is null || _serversView is null) return;

        // Online servers matching the search are split by favourite status, so none appears in
        // both lists.
        _favoritesView.Filter = o => MatchesSearch(o) && IsFavorite(o, vm);
        _serversView.Filter = o => MatchesSearch(o) && !IsFavorite(o, vm);

        if (FavoriteServersItems is not null) FavoriteServersItems.ItemsSource = _favoritesView;
        if (ServersItems is not null) ServersItems.ItemsSource = _serversView;

        UpdateSections();
    }

    private static bool IsFavorite(object item, MainViewModel vm)
    {
        return item is VeldaLia.Models.ServerInfo s && vm.FavoriteServerIds.Contains(s.Id);
    }

    private bool MatchesSearch(object item)
    {
        // Offline servers are excluded from both lists whatever the search text is.
        if (item is not VeldaLia.Models.ServerInfo s || !s.Online) return false;
        string? query = ServerSearch?.Text?.Trim();
        // An empty or whitespace-only query matches every online server.
        if (string.IsNullOrEmpty(query)) return true;
        return s.City.Contains(query, StringComparison.OrdinalIgnoreCase)
            || s.Location.Contains(query, StringComparison.OrdinalIgnoreCase)
            || s.Id.Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    private void UpdateSections()
    {
        // A null view counts as empty.
        bool hasFavorites = _favoritesView?.IsEmpty == false;
        bool hasServers = _serversView?.IsEmpty == false;

        if (FavoritesHeader is not null)
            FavoritesHeader.Visibility = hasFavorites ? Visibility.Visible : Visibility.Collapsed;
        if (AllServersHeader is not null)
            AllServersHeader.Visibility = hasServers ? Visibility.Visible : Visibility.Collapsed;
        if (AllServersHeaderText is not null)
            AllServersHeaderText.Text = hasFavorites ? "ALL" : "ALL SERVERS";

        if (EmptyState is not null)
            EmptyState.Visibility = hasFavorites || hasServers ? Visibility.Collapsed : Visibility.Visible;
        if (EmptyStateText is not null)
            EmptyStateText.Text = string.IsNullOrEmpty(ServerSearch?.Text) ? "No results" : "No servers match";
    }

    private void RefreshServerViews()
    {
        _favoritesView?.Refresh();
        _serversView?.Refresh();
        UpdateSections();
    }

    private void ServerSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        bool empty = string.IsNullOrEmpty(ServerSearch?.Text);
        if (SearchPlaceholder is not null)
            SearchPlaceholder.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        if (ClearSearchButton is not null)
            ClearSearchButton.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        // The filters read the search box directly, so every edit requires a refresh.
        RefreshServerViews();
    }

    private void ClearSearch_Click(object sender, RoutedEventArgs e)
    {
        // Setting Text raises TextChanged, which updates the placeholder and refreshes the lists.
        if (ServerSearch is not null) ServerSearch.Text = "";
    }

    private void FavoriteStar_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string serverId } || DataContext is not MainViewModel vm) return;
        // The filters don't observe FavoriteServerIds, so the lists are refreshed by hand after
        // toggling.
        vm.ToggleFavoriteCommand.Execute(serverId);
        RefreshServerViews();
        // Marks the click handled so it stops bubbling past the star.
        e.Handled = true;
    }

    private void FavStar_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Path { Tag: string serverId } star) return;
        if (DataContext is not MainViewModel vm) return;
        // Colour is set once, when the star loads; a missing resource falls back to a fixed brush.
        star.Fill = vm.FavoriteServerIds.Contains(serverId)
            ? (TryFindResource("AccentWarningBrush") as Brush ?? Brushes.Goldenrod)
            : (TryFindResource("WidgetStarIdleBrush") as Brush ?? Brushes.Gray);
    }

    /// <summary>Tells the bound view model whether the server list is on screen, clearing the
    /// flag the moment the list leaves view.</summary>
    private void UpdateServersVisibility()
    {
        // Non-null only while loaded, visible and on the server panel.
        var vm = IsLoaded && IsVisible && _showingServers ? DataContext as MainViewModel : null;
        // Nothing is sent unless the target changes; the old view model is told false before the
        // new one is told true.
        if (ReferenceEquals(vm, _visibleServersViewModel)) return;
        _visibleServersViewModel?.SetServersVisible(false);
        _visibleServersViewModel = vm;
        vm?.SetServersVisible(true);
    }

    private void ServerRow_Click(object sender, RoutedEventArgs e)
    {
        // Returns to the dashboard only when quick connect is possible.
        if (DataContext is MainViewModel vm && vm.CanQuickConnect)
            ShowDashboard(animated: true);
    }

    private void ConnectServer_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: VeldaLia.Models.ServerInfo server }) return;
        if (DataContext is not MainViewModel vm) return;
        // Offline servers, a busy connection, or the already-connected server leave the panel
        // where it is.
        if (!server.Online || vm.IsConnectionBusy || vm.ConnectedServer?.Id == server.Id) return;
        ShowDashboard(animated: true);
    }

    private void MinimizeWidget_Click(object sender, RoutedEventArgs e)
    {
        // Inside a MiniWindow the widget is hidden; otherwise the hosting popup or window is
        // closed.
        if (Window.GetWindow(this) is MiniWindow miniWindow)
        {
            miniWindow.HideWidget();
            return;
        }
        ClosePopup();
    }

    private void OpenApp_Click(object sender, RoutedEventArgs e)
    {
        (App.Current as App)?.ShowMainWindow();
        ClosePopup();
    }

    private void Quit_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
            vm.QuitCommand.Execute(null);
    }

    private void ClosePopup()
    {
        DependencyObject? current = this;
        // Walks up the logical tree, falling back to the visual parent, and acts on the first
        // Popup or Window reached.
        while (current is not null)
        {
            if (current is Popup popup)
            {
                popup.IsOpen = false;
                return;
            }
            if (current is Window window)
            {
                window.Hide();
                return;
            }
            current = LogicalTreeHelper.GetParent(current) ?? VisualTreeHelper.GetParent(current);
        }
    }
}
