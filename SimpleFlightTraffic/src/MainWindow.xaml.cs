/*
 * The main window: the open packages, the flights the traffic manager lists, its settings and log.
 * Once the window has a handle, SimConnect's messages are routed from the window procedure into
 * the bridge, and a one-second timer connects to MSFS while it isn't connected, lets the bridge
 * confirm a stop, and refreshes the status line.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using SimpleFlightTraffic.Core;

namespace SimpleFlightTraffic;

/// <summary>Shows the traffic and its controls, and opens the aircraft list and the flight editor.</summary>
public partial class MainWindow : Window
{
    readonly MainViewModel _vm = new();
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    nint _hwnd;
    EditorWindow? _editor;

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _vm;
        // The window handle exists only from SourceInitialized on, so the message hook and the
        // timer start here, and no connection is attempted before TryConnect has a handle for
        // SimConnect to post to.
        SourceInitialized += (_, _) =>
        {
            _hwnd = new WindowInteropHelper(this).Handle;
            HwndSource.FromHwnd(_hwnd).AddHook(WndProc);
            _timer.Tick += (_, _) => OnTick();
            _timer.Start();
        };
        Loaded += (_, _) => OnLoaded();
        // The timer stops before the bridge closes, so no later tick tries to reconnect or tick a
        // closed bridge.
        Closed += (_, _) =>
        {
            _timer.Stop();
            _vm.Bridge.Close();
        };
    }

    /// <summary>
    /// Packages from the last run reopen before the first-run guide. The disk scan comes last and
    /// passes false, so MSFS isn't asked again for its aircraft list.
    /// </summary>
    async void OnLoaded()
    {
        _vm.ReopenPackages();
        if (!_vm.Settings.GuideShown)
        {
            _vm.Settings.GuideShown = true;
            _vm.Settings.Save();
            new GuideWindow { Owner = this }.ShowDialog();
        }
        await _vm.ScanInstalledAsync(false);
    }

    /// <summary>
    /// Only the SimConnect message is marked handled, and the bridge reads it on the UI thread.
    /// Every other message passes on with handled left false.
    /// </summary>
    nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == SimConnectBridge.WM_USER_SIMCONNECT)
        {
            _vm.Bridge.ReceiveMessage();
            handled = true;
        }
        return 0;
    }

    /// <summary>
    /// TryConnect is retried every second while disconnected. Tick runs on every tick, connected or
    /// not. Start now is enabled only in flight, matching the InFlight check in StartNow.
    /// </summary>
    void OnTick()
    {
        if (!_vm.Bridge.IsConnected)
            _vm.Bridge.TryConnect(_hwnd);
        _vm.Bridge.Tick();
        SimStatus.Text = _vm.StatusText;
        StartNowButton.IsEnabled = _vm.Bridge.InFlight;
    }

    void Open_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Open a schedule",
            Filter = "Schedules (schedule.json, .zip)|*.json;*.zip",
        };
        if (dialog.ShowDialog(this) != true)
            return;
        // OpenPackage returns null on success, so only a failure reason reaches the message box.
        if (_vm.OpenPackage(dialog.FileName) is string problem)
            MessageBox.Show(this, problem, "Open schedule");
    }

    void ClosePackage_Click(object sender, RoutedEventArgs e)
    {
        if (PackageList.SelectedItem is string path)
            _vm.ClosePackage(path);
    }

    void StartNow_Click(object sender, RoutedEventArgs e) => Message.Text = _vm.StartNow();

    void Pause_Click(object sender, RoutedEventArgs e)
    {
        // Pausing only stops new spawns: Waiting flights get the note Paused, and spawned aircraft
        // keep being stepped.
        _vm.Traffic.SpawningEnabled = !_vm.Traffic.SpawningEnabled;
        PauseButton.Content = _vm.Traffic.SpawningEnabled ? "Pause traffic" : "Resume traffic";
        Message.Text = _vm.Traffic.SpawningEnabled ? "New traffic resumed." : "New traffic paused; aircraft already out keep flying.";
    }

    /// <summary>
    /// Every active flight is despawned and marked Done with this reason as its note.
    /// </summary>
    void RemoveAll_Click(object sender, RoutedEventArgs e) => _vm.Traffic.RemoveAllTraffic("Removed by you");

    void Aircraft_Click(object sender, RoutedEventArgs e) =>
        new AircraftWindow(_vm, OpenEditor) { Owner = this }.Show();

    void Build_Click(object sender, RoutedEventArgs e) => OpenEditor(null);

    /// <summary>Opens the flight editor, or brings it forward, with an aircraft to use if one is given.</summary>
    void OpenEditor(InstalledAircraft? use)
    {
        if (_editor is null)
        {
            // The callback reports whether the editor's package opened without a problem.
            _editor = new EditorWindow(_vm, path => _vm.OpenPackage(path) is null);
            // Clearing the field on close lets the next OpenEditor build a new editor.
            _editor.Closed += (_, _) => _editor = null;
            _editor.Show();
        }
        else
        {
            _editor.Activate();
        }
        // The aircraft is passed on to both a new and an already open editor.
        if (use is not null)
            _editor.UseAircraft(use);
    }

    FlightInstance? SelectedFlight => Flights.SelectedItem as FlightInstance;

    void SpawnNow_Click(object sender, RoutedEventArgs e)
    {
        // ForceSpawn fails with no package, before Update has run, or for a flight that is not
        // Waiting, Skipped, Missed or Failed.
        if (SelectedFlight is { } fi && !_vm.Traffic.ForceSpawn(fi))
            Message.Text = $"{fi.Registration} {fi.Flight} can't be spawned now: load a flight in MSFS first, or pick a flight that hasn't flown yet.";
    }

    void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedFlight is { } fi)
            _vm.Traffic.CancelFlight(fi);
    }

    void DeleteSchedule_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedFlight is not { } fi)
            return;
        // DeleteSchedule also edits the package file and queues deletions for the editor, so it
        // asks first.
        var answer = MessageBox.Show(this,
            $"Delete {fi.Registration}'s whole schedule ({fi.Schedule.Legs.Count} legs) from its package and from Build flights?",
            "Delete schedule", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (answer == MessageBoxResult.Yes)
            _vm.DeleteSchedule(fi.Schedule);
    }

    void NotHelicopter_Click(object sender, RoutedEventArgs e)
    {
        // The registration is saved once, and the helicopter titles are worked out again.
        if (SelectedFlight is { } fi)
            _vm.NotHelicopter(fi.Registration);
    }
}
