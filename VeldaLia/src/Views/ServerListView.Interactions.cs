/*
 * Keeps the server list's search box, filter reset, location count, locked-location section and
 * empty or no-match messages in step with the filtered view and the view model. A search edit
 * refreshes the view's filter and then recomputes these panels, which read the view's visible
 * count together with the view model's filter, P2P, tier and saved-id state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using VeldaLia.Models;

namespace VeldaLia.Views;

public partial class ServerListView
{
    /// <summary>
    /// RefreshList re-runs the view's filter before UpdateEmptyState, so the count and messages
    /// reflect the new term.
    /// </summary>
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) { UpdateSearchPlaceholder(); RefreshList(); }
    /// <summary>
    /// Setting the text to empty raises TextChanged, which refreshes the list, so no explicit
    /// refresh is needed here.
    /// </summary>
    private void SearchClear_Click(object sender, RoutedEventArgs e) { SearchBox.Text = ""; SearchBox!.Focus(); }

    private void ClearFilters_Click(object sender, RoutedEventArgs e)
    {
        SearchBox.Text = "";
        if (DataContext is not ViewModels.MainViewModel vm) return;
        // Changing these view-model properties raises PropertyChanged, which rebuilds the view
        // through ApplyView.
        vm.ServerFilterOption = "All";
        vm.ServerP2POnly = false;
    }

    /// <summary>Shows the placeholder while the search box is empty and the clear button once it has text.</summary>
    private void UpdateSearchPlaceholder()
    {
        bool hasText = !string.IsNullOrEmpty(SearchBox!.Text);
        SearchPlaceholder!.Visibility = hasText ? Visibility.Collapsed : Visibility.Visible;
        SearchClearBtn!.Visibility = hasText ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateEmptyState()
    {
        // Returns before the view is first built, so nothing is computed while the collection view
        // is still null.
        if (_view is null || DataContext is not ViewModels.MainViewModel vm) return;
        int count = _view.Count;
        LocationsCount!.Text = count == 1 ? "1 location" : $"{count} locations";
        LocationsCount.Visibility = vm.IsFreeTier ? Visibility.Collapsed : Visibility.Visible;

        var locked = VisibleLocked(vm);
        LockedList!.ItemsSource = locked;
        LockedSection!.Visibility = locked.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        FreeHeader!.Visibility =
            vm.IsFreeTier && count > 0 && vm.ServerFilterOption == "All"
                ? Visibility.Visible : Visibility.Collapsed;

        // EmptyState tracks the unfiltered server source while NoMatches tracks the filtered view;
        // for example, 5 servers with 0 visible shows NoMatches only.
        EmptyState!.Visibility = vm.Servers.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        NoMatches!.Visibility =
            vm.Servers.Count > 0 && count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // "Clean" means only a Favorites/Recent/All filter is active. With a search term or P2P
        // on, activeFilter is blank, so the message falls through to the generic "No servers found".
        bool clean = string.IsNullOrEmpty(SearchBox.Text) && !vm.ServerP2POnly;
        string activeFilter = clean ? vm.ServerFilterOption : "";
        // True when saved ids exist under Favorites or Recent, so an empty result means those
        // servers are offline or missing rather than never saved.
        bool hasStored =
            (activeFilter == "Favorites" && vm.FavoriteServerIds.Count > 0) ||
            (activeFilter == "Recent" && vm.RecentServerIds.Count > 0);

        if (hasStored)
        {
            NoMatchesTitle!.Text = "No saved locations available";
            NoMatchesHint!.Text = "Your saved locations are currently unavailable. Try another location.";
        }
        else
        {
            var (title, hint) = activeFilter switch
            {
                "Favorites" => ("No favorites yet", "Use the star beside a location to save it here."),
                "Recent" => ("No recent connections", "Locations you connect to will appear here."),
                _ => ("No servers found", "Try a different filter or search term"),
            };
            NoMatchesTitle!.Text = title;
            NoMatchesHint!.Text = hint;
        }

        ClearFiltersBtn!.Content = clean ? "Show all locations" : "Clear filters";
    }

    /// <summary>Locked locations shown to free-tier users under the unfiltered list, matched against the search term.</summary>
    private List<LockedLocation> VisibleLocked(ViewModels.MainViewModel vm)
    {
        // Locked locations appear only for free-tier users on the All filter with P2P off;
        // otherwise an empty list hides LockedSection.
        if (!vm.IsFreeTier || vm.ServerFilterOption != "All" || vm.ServerP2POnly)
            return new List<LockedLocation>();

        // An empty or whitespace-only term trims to length zero and keeps every locked location.
        var term = SearchBox!.Text.Trim();
        return vm.LockedLocations
            .Where(l => term.Length == 0
                || l.City.Contains(term, StringComparison.OrdinalIgnoreCase)
                || l.Location.Contains(term, StringComparison.OrdinalIgnoreCase)
                || CountryCodeToNameConverter.DisplayName(l.Location).Contains(term, StringComparison.OrdinalIgnoreCase))
            .OrderBy(l => CountryCodeToNameConverter.DisplayName(l.Location))
            .ThenBy(l => l.City)
            .ToList();
    }
}
