/*
 * Shows the view model's installed aircraft in a list that a space-separated search box filters,
 * and lets the user copy a title in quotes, save every title to a text file, or add a folder and
 * rescan. The list is rebound whenever the view model reports that Installed or IsScanning
 * changed. Each rebind reapplies the current search and rewrites the count line.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using SimpleFlightTraffic.Core;

namespace SimpleFlightTraffic;

/// <summary>Read-only list of the aircraft titles installed on this PC — pick one and copy it.</summary>
public partial class AircraftWindow : Window
{
    private readonly MainViewModel _vm;
    private ICollectionView? _view;

    public AircraftWindow(MainViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        _vm.PropertyChanged += OnVmChanged;
        // Unhooking on close stops the view model's event from holding this window and calling
        // Bind on a closed window.
        Closed += (_, _) => _vm.PropertyChanged -= OnVmChanged;
        Bind();
        Loaded += (_, _) => Search.Focus();
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MainViewModel.Installed) or nameof(MainViewModel.IsScanning))
            Bind();
    }

    private void Bind()
    {
        AircraftList.ItemsSource = _vm.Installed;
        // The default view is the same one the list uses for this collection, so a filter set on
        // it hides rows in the list.
        _view = CollectionViewSource.GetDefaultView(_vm.Installed);
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // Guards a text change that arrives before Bind has created the view.
        if (_view == null) return;
        var words = Search.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A row matches when every word appears, ignoring case, in either its Title or its
        // Package, and different words may match different fields, so "a320 asobo" can match one
        // in the title and the other in the package. An empty box gives no words, and All over
        // nothing is true, so every row shows.
        _view.Filter = o => o is InstalledAircraft a && words.All(w =>
            a.Title.Contains(w, StringComparison.OrdinalIgnoreCase)
            || a.Package.Contains(w, StringComparison.OrdinalIgnoreCase));
        _view.Refresh();

        int shown = _view.Cast<object>().Count();
        // Scanning takes priority over the count; otherwise a filtered list reads like "12 of 40
        // titles" and an unfiltered one "40 titles".
        CountText.Text = _vm.IsScanning
            ? "Scanning…"
            : _vm.Installed.Count == 0
                ? "No aircraft found. Use Add folder…"
                : shown == _vm.Installed.Count ? $"{shown} titles" : $"{shown} of {_vm.Installed.Count} titles";
    }

    private void Search_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

    private InstalledAircraft? Selected => AircraftList.SelectedItem as InstalledAircraft;

    private void CopyTitle_Click(object sender, RoutedEventArgs e) => CopySelected();
    private void List_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => CopySelected();

    private void CopySelected()
    {
        var a = Selected;
        if (a == null) { MessageBox.Show(this, "Select an aircraft in the list first.", "Installed aircraft"); return; }
        try
        {
            // The title is wrapped in quotes, and any exception from the clipboard is shown in a
            // message box rather than thrown.
            Clipboard.SetText("\"" + a.Title + "\"");
            CountText.Text = "Copied. Paste it into the editor's Aircraft tab.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Couldn't copy: " + ex.Message, "Installed aircraft");
        }
    }

    private void SaveList_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.Installed.Count == 0)
        {
            MessageBox.Show(this, "No aircraft found yet.", "Installed aircraft");
            return;
        }
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            FileName = "installed-aircraft.txt",
            Filter = "Text file (*.txt)|*.txt",
            Title = "Save installed aircraft list"
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // Both header lines start with "//", and the titles follow one per line in the
            // collection's order; an existing file is overwritten.
            var lines = new List<string>
            {
                "// Installed MSFS aircraft titles, saved by Simple Flight Traffic.",
                "// Load this file in Simple Traffic Compiler (Aircraft tab) to have titles checked."
            };
            lines.AddRange(_vm.Installed.Select(a => a.Title));
            File.WriteAllLines(dlg.FileName, lines);
            CountText.Text = $"Saved {_vm.Installed.Count} titles.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Couldn't save: " + ex.Message, "Installed aircraft");
        }
    }

    private async void AddFolder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Pick a folder that contains aircraft packages (like your Community folder)"
        };
        if (dlg.ShowDialog(this) != true) return;
        // The case-insensitive check stops the same folder being stored twice with different
        // casing; the scan still runs when the folder is already listed.
        if (!_vm.Settings.ExtraAircraftFolders.Contains(dlg.FolderName, StringComparer.OrdinalIgnoreCase))
        {
            _vm.Settings.ExtraAircraftFolders.Add(dlg.FolderName);
            _vm.Settings.Save();
        }
        await _vm.ScanInstalledAsync();
    }

    private async void Rescan_Click(object sender, RoutedEventArgs e) => await _vm.ScanInstalledAsync();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
