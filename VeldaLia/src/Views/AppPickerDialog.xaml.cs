/*
 * Builds a list of installed apps that are not already chosen, lets the user filter it, and
 * collects executable paths either from the selected list items or from a file browser. Both
 * routes add to SelectedPaths, skipping paths already there regardless of case, and then set
 * DialogResult, which closes the modal window. Ask hands back SelectedPaths only when ShowDialog
 * reports true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using VeldaLia.Services;

namespace VeldaLia.Views;

/// <summary>
/// Lets the user pick which installed apps should bypass the VPN, from the
/// <see cref="InstalledApps"/> catalogue or by browsing for an executable.
/// </summary>
public partial class AppPickerDialog : Window
{
    /// <summary>
    /// Built once in the constructor; searching filters this list rather than enumerating the apps
    /// again.
    /// </summary>
    private readonly List<InstalledApp> _all;

    public List<string> SelectedPaths { get; } = new();

    public AppPickerDialog(IReadOnlyCollection<string> alreadySelected)
    {
        InitializeComponent();

        // Paths are matched without regard to case, so C:\App.exe and c:\app.exe count as the same
        // app and it is left out.
        _all = InstalledApps.Enumerate()
            .Where(a => !alreadySelected.Contains(a.ExecutablePath, StringComparer.OrdinalIgnoreCase))
            .ToList();

        AppList.ItemsSource = _all;
        // The hint reflects only the initial list and does not change when a search finds nothing.
        EmptyHint.Visibility = _all.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        Loaded += (_, _) => SearchBox.Focus();
    }

    /// <summary>Shows the dialog; returns the chosen exe paths (empty if cancelled).</summary>
    public static List<string> Ask(Window owner, IReadOnlyCollection<string> alreadySelected)
    {
        var dialog = new AppPickerDialog(alreadySelected) { Owner = owner };
        // A false or null result gives a new empty list, so a cancelled dialog never returns
        // partial selections.
        return dialog.ShowDialog() == true ? dialog.SelectedPaths : new List<string>();
    }

    private void Search_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        var query = SearchBox.Text?.Trim();
        // Names are matched with the current culture and paths ordinally, both ignoring case; an
        // empty or whitespace-only query restores the full list.
        AppList.ItemsSource = string.IsNullOrEmpty(query)
            ? _all
            : _all.Where(a =>
                    a.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                    || a.ExecutablePath.Contains(query, StringComparison.OrdinalIgnoreCase))
                .ToList();
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose an application",
            Filter = "Applications (*.exe)|*.exe",
            CheckFileExists = true,
            Multiselect = true,
        };
        // Cancelling the file browser leaves the picker open.
        if (dialog.ShowDialog(this) != true) return;

        foreach (var path in dialog.FileNames)
            if (!SelectedPaths.Contains(path, StringComparer.OrdinalIgnoreCase))
                SelectedPaths.Add(path);
        // Browsing commits straight away and closes the picker with the chosen files.
        DialogResult = true;
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        foreach (var app in AppList.SelectedItems.OfType<InstalledApp>())
            if (!SelectedPaths.Contains(app.ExecutablePath, StringComparer.OrdinalIgnoreCase))
                SelectedPaths.Add(app.ExecutablePath);
        // With nothing selected this sets false, which still closes the window, and Ask then
        // treats it as cancelled.
        DialogResult = SelectedPaths.Count > 0;
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }
}
