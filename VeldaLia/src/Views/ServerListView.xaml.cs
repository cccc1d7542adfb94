using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using VeldaLia.Models;
using VeldaLia.ViewModels;

namespace VeldaLia.Views;

public partial class ServerListView : System.Windows.Controls.UserControl
{
    private ListCollectionView? _view;
    private bool _subscribed;
    private MainViewModel? _visibleViewModel;
    /// <summary>
    /// Keyed by the group name's string form. A null group name is stored under "" so TryGetValue
    /// never receives null.
    /// </summary>
    private readonly Dictionary<string, bool> _expandedCountries = new();
    /// <summary>True while we programmatically restore expansion state, so those restores don't overwrite the stored state.</summary>
    private bool _restoringGroup;
    private string? _selectedRowId;
    private bool _syncingSelection;
    private bool _restoreQueued;
    private bool _sortMenuHandlersAttached;
    private bool _sortMenuShown;
    private Border? _sortMenuCard;
    private TranslateTransform? _sortMenuSlide;

    public ServerListView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        IsVisibleChanged += OnIsVisibleChanged;
        Unloaded += (_, _) => SetVisibleViewModel(null);
        DataContextChanged += (_, _) => UpdateServerVisibility();
    }

    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        UpdateServerVisibility();
        if (!IsVisible)
            CloseSortMenu();
    }

    private void UpdateServerVisibility()
    {
        SetVisibleViewModel(IsLoaded && IsVisible ? DataContext as MainViewModel : null);
    }

    private void SetVisibleViewModel(MainViewModel? vm)
    {
        // Same-instance guard: without it, repeated Loaded/IsVisibleChanged calls would toggle
        // SetServersVisible false then true on the same view model.
        if (ReferenceEquals(_visibleViewModel, vm))
            return;

        // The old view model is hidden before the new one is shown, so at most one view model
        // reports its servers as visible at a time.
        _visibleViewModel?.SetServersVisible(false);
        _visibleViewModel = vm;
        _visibleViewModel?.SetServersVisible(true);
    }

    /// <summary>Focuses the search box and selects its text.</summary>
    public void FocusSearch()
    {
        SearchBox!.Focus();
        SearchBox.SelectAll();
    }

    /// <summary>Restore a country group's expansion as its toggle renders.</summary>
    private void GroupToggle_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton tb || tb.DataContext is not CollectionViewGroup g) return;
        // Groups with no stored entry keep the template default (collapsed). Group containers are
        // recreated on every refresh, so this restore runs each time.
        if (_expandedCountries.TryGetValue(g.Name?.ToString() ?? "", out bool expanded))
        {
            _restoringGroup = true;
            try { tb.IsChecked = expanded; } finally { _restoringGroup = false; }
        }
    }

    private void GroupToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (_restoringGroup) return;
        // Changes raised before the toggle is loaded come from template setup, not the user, and
        // must not overwrite the stored state.
        if (sender is not ToggleButton tb || !tb.IsLoaded) return;
        if (tb.DataContext is CollectionViewGroup g)
            _expandedCountries[g.Name?.ToString() ?? ""] = tb.IsChecked == true;
    }

    /// <summary>Builds the collection view once, subscribes to VM events once.</summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        UpdateServerVisibility();

        if (DataContext is not MainViewModel vm) return;

        // The view is built only once. Later loads (re-templating, tab switches) reuse it so the
        // sort, filter and expansion state survive.
        if (_view is null) ApplyView(vm);
        _selectedRowId = vm.SelectedServer?.Id;
        RestoreRowSelection();

        // Loaded can fire again after Unloaded. The flag stops the handlers below from being
        // attached twice, which would double every refresh.
        if (_subscribed) return;
        _subscribed = true;

        // Re-check the predicate when the favorites set changes while
        // Favorites is selected, while keeping the sort/filter installed once.
        vm.FavoriteServerIds.CollectionChanged += (_, _) =>
        {
            if (vm.ServerFilterOption == "Favorites") RefreshList();
        };
        // Recent's sort and filter both depend on this list, so any change
        // reorders or changes membership -- always re-check.
        vm.RecentServerIds.CollectionChanged += (_, _) => RefreshList();
        vm.Servers.CollectionChanged += (_, _) =>
        {
            UpdateEmptyState();   // server count changed
            QueueRestoreRowSelection();
        };
        vm.PropertyChanged += OnViewModelPropertyChanged;
        vm.LockedLocations.CollectionChanged += (_, _) => UpdateEmptyState();
        ServerListBox!.SelectionChanged += ServerListBox_SelectionChanged;

        UpdateSearchPlaceholder();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not MainViewModel vm) return;
        switch (e.PropertyName)
        {
            case nameof(MainViewModel.ServerFilterOption) or nameof(MainViewModel.ServerSortOption)
                or nameof(MainViewModel.ServerP2POnly):
                ApplyView(vm);
                break;
            case nameof(MainViewModel.IsFreeTier):
                UpdateEmptyState();
                break;
            case nameof(MainViewModel.SelectedServer):
                _selectedRowId = vm.SelectedServer?.Id;
                RestoreRowSelection();
                break;
        }
    }

    /// <summary>Server list changes can arrive in bursts, so the selected-row restore is queued once per dispatcher pass.</summary>
    private void QueueRestoreRowSelection()
    {
        if (_restoreQueued) return;
        _restoreQueued = true;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _restoreQueued = false;
            RestoreRowSelection();
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Restore WPF row selection by <c>ServerInfo.Id</c>.
    /// The selection is set while <c>_syncingSelection</c> is raised so it
    /// doesn't select the server again; it is cleared when the row is gone.
    /// </summary>
    private void RestoreRowSelection()
    {
        if (DataContext is not MainViewModel vm) return;
        // The row already matches, so assigning SelectedItem again would only fire a needless
        // SelectionChanged.
        if (ServerListBox!.SelectedItem is ServerInfo sel && sel.Id == _selectedRowId)
            return;

        var match = vm.Servers.FirstOrDefault(s => s.Id == _selectedRowId); // null when the row is no longer in the list
        // While this flag is raised, ServerListBox_SelectionChanged returns early, so the
        // programmatic assignment does not run SelectServerCommand again.
        _syncingSelection = true;
        try { ServerListBox.SelectedItem = match; }
        finally { _syncingSelection = false; }
    }

    private void ApplyView(MainViewModel vm)
    {
        // The filter is set only once. Later filter changes take effect through Refresh and
        // DeferRefresh, not by swapping the predicate.
        _view ??= new ListCollectionView(vm.Servers) { Filter = FilterServer };

        // Country grouping only applies while showing everything: under
        // Favorites/Recent (or a filtered sort) the flat list is made of
        // hand-picked/ordered locations that belong together as-is.
        bool grouped = vm.ServerSortOption == "Country" && vm.ServerFilterOption == "All";

        // DeferRefresh batches the sort and group changes into a single refresh when the using
        // block ends, instead of one refresh per change.
        using (_view.DeferRefresh())
        {
            // Recent ignores the chosen sort and orders by position in RecentServerIds (index 0
            // first). Filtered rows are always in that list, so IndexOf never returns -1 here.
            _view.CustomSort = vm.ServerFilterOption == "Recent"
                ? Order(s => vm.RecentServerIds.IndexOf(s.Id))   // keep the MRU order
                : vm.ServerSortOption switch
                {
                    "Name" => Order(s => s.City),
                    "Load" => Order(s => s.Load),
                    _ => Order(s => (CountryCodeToNameConverter.DisplayName(s.Location), s.City)),
                };

            _view.GroupDescriptions.Clear();
            if (grouped)
                _view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(ServerInfo.Location)));
        }

        // Favorites/Recent and the name sort lead with the city; the
        // ungrouped country sort leads with the country.
        ServerListBox!.Tag = grouped ? "Grouped"
            : vm.ServerFilterOption != "All" || vm.ServerSortOption == "Name" ? "CityFirst" : "CountryFirst";
        // ItemsSource is assigned again on every apply, so the Tag change above is picked up by
        // templates and triggers keyed on it.
        ServerListBox.ItemsSource = _view;
        SyncControls(vm);
        UpdateEmptyState();
        RestoreRowSelection();
    }

    /// <summary>Compares on the sort key itself.</summary>
    private static System.Collections.IComparer Order(Func<ServerInfo, IComparable> key)
        => Comparer<object>.Create((a, b) => key((ServerInfo)a).CompareTo(key((ServerInfo)b)));

    private bool FilterServer(object item)
    {
        // Offline servers are never listed, under any filter.
        if (item is not ServerInfo s || !s.Online) return false;
        if (DataContext is not MainViewModel vm) return false;
        if (vm.ServerP2POnly && !s.P2pEnabled) return false;
        if (vm.ServerFilterOption == "Favorites" && !vm.FavoriteServerIds.Contains(s.Id)) return false;
        if (vm.ServerFilterOption == "Recent" && !vm.RecentServerIds.Contains(s.Id)) return false;
        // The search also matches the server Id, which VisibleLocked does not use for locked
        // entries.
        var term = SearchBox.Text.Trim();
        return term.Length == 0 || s.City.Contains(term, StringComparison.OrdinalIgnoreCase)  // ordinal -- culture-aware matching lets the invariant culture's "I" fold into Turkish's dotless "ı"
            || s.Location.Contains(term, StringComparison.OrdinalIgnoreCase)
            || CountryCodeToNameConverter.DisplayName(s.Location).Contains(term, StringComparison.OrdinalIgnoreCase)
            || s.Id.Contains(term, StringComparison.OrdinalIgnoreCase);
    }

    private void RefreshList()
    {
        _view?.Refresh();
        UpdateEmptyState();
    }

    private void Filter_Click(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton { Tag: string tag } && DataContext is MainViewModel vm)
            vm.ServerFilterOption = tag;
    }

    private void P2PMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm) vm.ServerP2POnly = FilterMenuP2P.IsChecked == true;
        CloseSortMenu();
    }

    private void SortMenuBtn_Click(object sender, RoutedEventArgs e)
    {
        // The button toggles the menu. A second click closes it rather than reopening it.
        if (_sortMenuShown)
        {
            CloseSortMenu();
            return;
        }

        // The handlers attach on first open, when the window is known. If no window exists yet the
        // flag is still set, so they are never attached later.
        AttachSortMenuHandlers();
        if (DataContext is MainViewModel vm) SyncControls(vm);

        _sortMenuShown = true;
        SortMenuPopup!.IsOpen = true;
        AnimateSortMenuCard(open: true);
    }

    private void AttachSortMenuHandlers()
    {
        if (_sortMenuHandlersAttached) return;
        _sortMenuHandlersAttached = true;

        var window = Window.GetWindow(this);
        if (window is null) return;

        window.PreviewMouseDown += (_, args) =>
        {
            var source = args.OriginalSource as DependencyObject;
            // Clicks on the button itself are ignored. Otherwise this handler would close the menu
            // and the button's Click would immediately reopen it.
            if (!_sortMenuShown || IsWithin(source, SortMenuBtn!) || IsWithin(source, SortMenuPopup!)) return;
            CloseSortMenu();
        };
        window.PreviewKeyDown += (_, args) =>
        {
            if (args.Key == Key.Escape && _sortMenuShown) CloseSortMenu();
        };
        // Alt-Tab / clicking another window shouldn't leave the popup
        // stranded on top, wherever the user went.
        window.Deactivated += (_, _) => { if (_sortMenuShown) CloseSortMenu(); };
    }

    /// <summary>Visual/logical-tree ancestor walk.</summary>
    private static bool IsWithin(DependencyObject? source, DependencyObject ancestor)
    {
        // The walk takes a framework element's logical parent where it has one, else the visual
        // parent for visuals, then content and logical parents. Popup content is not a visual child
        // of the window, so the logical hop from the popup's child is what reaches SortMenuPopup.
        for (var current = source; current is not null; current = current switch
            {
                FrameworkElement { Parent: { } logical } => logical,
                System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D => System.Windows.Media.VisualTreeHelper.GetParent(current),
                FrameworkContentElement frameworkContent => (DependencyObject?)frameworkContent.Parent
                    ?? System.Windows.ContentOperations.GetParent(frameworkContent),
                ContentElement content => System.Windows.ContentOperations.GetParent(content),
                _ => System.Windows.LogicalTreeHelper.GetParent(current),
            })
        {
            if (ReferenceEquals(current, ancestor))
                return true;
        }

        return false;
    }

    /// <summary>The Loaded event is the first moment the card's transform
    /// is in the visual tree -- grab references once, reuse on every open.</summary>
    private void SortMenuCard_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Border border) return;
        _sortMenuCard = border;
        _sortMenuSlide = border.RenderTransform as TranslateTransform;
    }

    /// <summary>150ms fade+slide, accelerate on close, decelerate on open,
    /// reduce-motion respected so the menu still opens/closes, just without
    /// the animation.</summary>
    private void AnimateSortMenuCard(bool open, Action? completed = null)
    {
        // Before the card has loaded there is nothing to animate. The completion still runs, so
        // closing always hides the popup.
        if (_sortMenuCard is null)
        {
            completed?.Invoke();
            return;
        }

        // With client-area animation turned off the duration is zero, so the
        // menu snaps open/closed instead of sliding.
        var duration = SystemParameters.ClientAreaAnimation
            ? TimeSpan.FromMilliseconds(150)
            : TimeSpan.Zero;

        var fade = new System.Windows.Media.Animation.DoubleAnimation(open ? 1 : 0, duration);
        // The completion is tied to the fade only. Both animations share the same duration, so the
        // slide ends at the same time.
        if (completed != null) fade.Completed += (_, _) => completed();
        _sortMenuSlide?.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
            new System.Windows.Media.Animation.DoubleAnimation(open ? 0 : -6, duration)
            {
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase
                {
                    EasingMode = open ? System.Windows.Media.Animation.EasingMode.EaseOut : System.Windows.Media.Animation.EasingMode.EaseIn,
                },
            });
        _sortMenuCard.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    private void CloseSortMenu()
    {
        // Guard against closing twice. Escape, a click outside and Deactivated can all fire for
        // the same close.
        if (!_sortMenuShown) return;
        _sortMenuShown = false;

        // Finished animations keep holding their end values, so once the
        // popup is hidden clear them and put the card back in its closed
        // state explicitly.
        AnimateSortMenuCard(open: false, completed: () =>
        {
            // The popup is hidden only after the fade finishes, so the close animation stays
            // visible.
            SortMenuPopup!.IsOpen = false;

            _sortMenuCard?.BeginAnimation(UIElement.OpacityProperty, null);
            _sortMenuSlide?.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, null);
            if (_sortMenuCard is not null) _sortMenuCard.Opacity = 0;
            if (_sortMenuSlide is not null) _sortMenuSlide.Y = -6;
        });
    }

    private void SortMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is ToggleButton { Tag: string tag } && DataContext is MainViewModel vm)
        {
            vm.ServerSortOption = tag;
            SyncControls(vm);
        }
        CloseSortMenu();
    }

    private void SyncControls(MainViewModel vm)
    {
        FilterAll!.IsChecked = vm.ServerFilterOption == "All";
        FilterFavorites!.IsChecked = vm.ServerFilterOption == "Favorites";
        FilterRecent!.IsChecked = vm.ServerFilterOption == "Recent";
        SortMenuCountry!.IsChecked = vm.ServerSortOption == "Country";
        SortMenuName!.IsChecked = vm.ServerSortOption == "Name";
        SortMenuLoad!.IsChecked = vm.ServerSortOption == "Load";
        FilterMenuP2P!.IsChecked = vm.ServerP2POnly;
    }

    private void ServerListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingSelection) return;

        if (ServerListBox!.SelectedItem is ServerInfo server
            && DataContext is MainViewModel vm)
        {
            vm.SelectServerCommand.Execute(server);
            // The selection is read back from the view model because the command may pick a
            // different server or refuse, and the row is then made to match it.
            _selectedRowId = vm.SelectedServer?.Id;
            RestoreRowSelection();
        }
    }

    private void ServerItem_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Ignore double-clicks that start on a button inside the row
        if (e.OriginalSource is DependencyObject src)
        {
            DependencyObject? cur = src;
            // The walk stops at the row container. A Button found before it means the double-click
            // belongs to that button (the favorite star, for example), not to the row.
            while (cur is not null && cur is not ListViewItem)
            {
                if (cur is Button) return;
                cur = cur is System.Windows.Media.Visual
                    ? System.Windows.Media.VisualTreeHelper.GetParent(cur)
                    : System.Windows.LogicalTreeHelper.GetParent(cur);
            }
        }

        if (sender is ListViewItem item && item.DataContext is ServerInfo server
            && DataContext is MainViewModel vm
            && vm.ConnectToServerCommand.CanExecute(server))
        {
            vm.ConnectToServerCommand.Execute(server);
        }
    }
}
