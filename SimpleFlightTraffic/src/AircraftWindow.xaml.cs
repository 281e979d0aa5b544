/*
 * Shows the view model's installed-aircraft list in a grid that is filtered by a space-separated
 * search. The selected entry can be passed to a callback supplied by the caller, or its quoted
 * title can be copied to the clipboard. The window follows the view model through PropertyChanged:
 * when Installed or IsScanning changes, Bind points the grid and its default collection view at
 * the current list and reapplies the filter, which also rewrites the count line. Adding a folder
 * or rescanning updates the shared settings and starts a scan, and the results come back through
 * that same notification.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SimpleFlightTraffic.Core;

namespace SimpleFlightTraffic;

/// <summary>
/// Lists the installed aircraft with a search box, so one can be picked for the flight editor or have
/// its title copied.
/// </summary>
public partial class AircraftWindow : Window
{
    MainViewModel _vm;
    Action<InstalledAircraft> _use;
    ICollectionView? _view;

    public AircraftWindow(MainViewModel vm, Action<InstalledAircraft> use)
    {
        InitializeComponent();
        _vm = vm;
        _use = use;
        // The view model's event holds a reference to this window, so the handler is removed again
        // when the window closes.
        _vm.PropertyChanged += OnVmChanged;
        Closed += (_, _) => _vm.PropertyChanged -= OnVmChanged;
        Bind();
        Loaded += (_, _) => Search.Focus();

    }

    void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Installed swaps in a new list object when a scan finishes, so the source has to be rebuilt.
        if (e.PropertyName is nameof(MainViewModel.Installed) or nameof(MainViewModel.IsScanning))
            Bind();
    }

    void Bind()
    {
        AircraftList.ItemsSource = _vm.Installed;
        // The default view is the one the grid displays for this list, so the Filter set on it
        // decides which rows are visible.
        _view = System.Windows.Data.CollectionViewSource.GetDefaultView(_vm.Installed);
        ApplyFilter();
    }

    void ApplyFilter()
    {
        if (_view is null)
            return;
        // Empty entries are dropped, so a blank box gives no words, All over nothing is true, and
        // every aircraft shows. With "cessna 172", a row stays only if both words appear, each in
        // any of the four fields, ignoring case.
        var words = Search.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        _view.Filter = o => o is InstalledAircraft a && words.All(w =>
            a.Title.Contains(w, StringComparison.OrdinalIgnoreCase)
            || a.Package.Contains(w, StringComparison.OrdinalIgnoreCase)
            || a.MakeModel.Contains(w, StringComparison.OrdinalIgnoreCase)
            || a.Engine.Contains(w, StringComparison.OrdinalIgnoreCase));
        _view.Refresh();
        // Counts the rows left after filtering, giving "3 of 120 titles" when the filter hides
        // some and "120 titles" when it hides none.
        var shown = _view.Cast<object>().Count();
        CountText.Text = _vm.IsScanning ? "Scanning…"
            : _vm.Installed.Count == 0 ? "No aircraft found. Use Add folder…"
            : shown == _vm.Installed.Count ? $"{shown} titles" : $"{shown} of {_vm.Installed.Count} titles";
    }

    void Search_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The hint sits behind the transparent text box and is hidden as soon as anything is
        // typed.
        SearchHint.Visibility = Search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        ApplyFilter();
    }

    InstalledAircraft? Selected =>
        AircraftList.SelectedItem as InstalledAircraft;

    void CopyTitle_Click(object sender, RoutedEventArgs e) => CopySelected();

    void List_MouseDoubleClick(object sender, MouseButtonEventArgs e) => UseSelected();

    void Use_Click(object sender, RoutedEventArgs e) => UseSelected();

    void UseSelected()
    {
        if (Selected is not { } a)
        {
            MessageBox.Show(this, "Select an aircraft in the list first.", "Installed aircraft");
            return;
        }
        // Say something, because the editor takes a few seconds to open; otherwise the click looks like
        // it did nothing.
        CountText.Text = $"Opening the flight editor with {a.Title}…";
        _use(a);
    }

    void CopySelected()
    {
        if (Selected is not { } a)
        {
            MessageBox.Show(this, "Select an aircraft in the list first.", "Installed aircraft");
            return;
        }
        // Wraps the title in double quotes, so Foo Bar becomes "Foo Bar".
        var quoted = $"\"{a.Title}\"";
        // Passes this window's handle as the clipboard owner for the Win32 calls.
        var owner = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (ClipboardText.TrySet(quoted, owner, out var why))
        {
            CountText.Text = "Title copied.";
            return;
        }
        MessageBox.Show(this,
            $"Couldn't copy the title. {why}\n\nYou can also pick the aircraft straight from Build flights… → Use one of my own aircraft.",
            "Installed aircraft");
    }

    async void AddFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Pick a folder that contains aircraft packages (like your Community folder)",
        };
        if (dialog.ShowDialog(this) != true)
            return;
        // The case-insensitive check keeps the same folder from being added twice with different
        // casing, and settings are saved only when the list actually changes.
        if (!_vm.Settings.ExtraAircraftFolders.Contains(dialog.FolderName, StringComparer.OrdinalIgnoreCase))
        {
            _vm.Settings.ExtraAircraftFolders.Add(dialog.FolderName);
            _vm.Settings.Save();
        }
        // Rescans even when the folder was already listed.
        await _vm.ScanInstalledAsync(false);
    }

    async void Rescan_Click(object sender, RoutedEventArgs e) => await _vm.ScanInstalledAsync(false);

    void Close_Click(object sender, RoutedEventArgs e) => Close();
}
