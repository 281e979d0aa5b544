/*
 * Owns the program's state and joins its parts: the settings, the SimConnect bridge, the traffic
 * manager that flies the open packages, and the installed-aircraft list. The bridge's events are
 * routed into the manager here; open packages are kept by path and merged into the one package the
 * manager flies; a scan of the aircraft folders runs off the UI thread and its result feeds the
 * manager's helicopter titles and title problems.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SimpleFlightTraffic.Core;

namespace SimpleFlightTraffic;

/// <summary>The main window's state, shared with the aircraft window and the flight editor.</summary>
public sealed class MainViewModel : INotifyPropertyChanged
{
    public AppSettings Settings { get; } = AppSettings.Load();
    public SimConnectBridge Bridge { get; } = new();
    public TrafficManager Traffic { get; }

    /// <summary>The manager's and the bridge's log, newest last.</summary>
    public ObservableCollection<string> LogLines { get; } = [];

    /// <summary>Paths of the open packages, in the order they were opened.</summary>
    public ObservableCollection<string> Packages { get; } = [];

    /// <summary>
    /// The loaded package of each open path. The same objects are merged again when another package
    /// opens or closes, so the manager keeps the flights of the schedules that stay.
    /// </summary>
    readonly Dictionary<string, TrafficPackage> _loaded = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>What the last disk scan found, and MSFS 2024's own list once the bridge sent one.</summary>
    List<InstalledAircraft> _scanned = [];
    List<(string Title, string Livery)>? _simList;
    int _scanNumber;

    DateTime _simUtc;
    GeoPoint? _user;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Raised when a deleted schedule is queued for the flight editor.</summary>
    public event Action? EditorDeletesQueued;

    public MainViewModel()
    {
        Traffic = new TrafficManager(Bridge, new TrafficOptions
        {
            RangeNm = Settings.RangeNm,
            LeadMinutes = Settings.LeadMinutes,
            MaxActive = Settings.MaxActive,
            ParkAfterLanding = Settings.ParkAfterLanding,
        }, AddLog);
        Bridge.Log += AddLog;
        Bridge.UserUpdated += OnUserUpdated;
        Bridge.ObjectCreated += Traffic.OnObjectCreated;
        Bridge.CreateRejected += Traffic.OnCreateRejected;
        Bridge.ObjectRemoved += Traffic.OnObjectRemoved;
        Bridge.AiUpdated += (id, d) => Traffic.OnObjectState(id, d.Latitude, d.Longitude, d.AltitudeFt,
            d.OnGround >= 0.5, d.GroundSpeedKts, d.Engine1Running >= 0.5);
        Bridge.AtcRead += (id, d) => Traffic.OnObjectAtc(id, d.Airline, d.FlightNumber, d.AtcId);
        Bridge.Disconnected += () => Traffic.SimLost("MSFS disconnected");
        Bridge.FlightEnded += () => Traffic.SimLost("Back in the MSFS menu");
        Bridge.SimAircraftListed += list =>
        {
            _simList = list;
            ShowInstalled();
        };
    }

    List<InstalledAircraft> _installed = [];
    /// <summary>The installed aircraft; replaced by a new list when a scan or MSFS's list comes in.</summary>
    public List<InstalledAircraft> Installed
    {
        get => _installed;
        private set => Set(ref _installed, value);
    }

    bool _isScanning;
    public bool IsScanning
    {
        get => _isScanning;
        private set => Set(ref _isScanning, value);
    }

    /// <summary>Whether MSFS is missing, in its menu or flying, for the window's status line.</summary>
    public string StatusText =>
        !Bridge.IsConnected ? "Waiting for MSFS…"
        : !Bridge.InFlight ? Bridge.SimLabel + ": in the menu"
        : Bridge.Ready ? Bridge.SimLabel + ": flying"
        : Bridge.SimLabel + ": flying (traffic starts in a few seconds)";

    public double RangeNm
    {
        get => Settings.RangeNm;
        set { Settings.RangeNm = Traffic.Options.RangeNm = value; SettingChanged(); }
    }

    public double LeadMinutes
    {
        get => Settings.LeadMinutes;
        set { Settings.LeadMinutes = Traffic.Options.LeadMinutes = value; SettingChanged(); }
    }

    public int MaxActive
    {
        get => Settings.MaxActive;
        set { Settings.MaxActive = Traffic.Options.MaxActive = value; SettingChanged(); }
    }

    public bool ParkAfterLanding
    {
        get => Settings.ParkAfterLanding;
        set { Settings.ParkAfterLanding = Traffic.Options.ParkAfterLanding = value; SettingChanged(); }
    }

    void OnUserUpdated(SimConnectBridge.UserData d)
    {
        _simUtc = SimClock.FromSimVars(d.ZuluYear, d.ZuluDayOfYear, d.ZuluTime);
        _user = new GeoPoint(d.Latitude, d.Longitude);
        // Creating AI while the sim is still loading crashes it, so traffic waits for Ready.
        if (Bridge.Ready)
            Traffic.Update(_simUtc, _user);
    }

    /// <summary>Moves the schedule so its nearest flight leaves in a few minutes; returns what to show.</summary>
    public string StartNow()
    {
        if (_user is null || !Bridge.InFlight)
            return "Load a flight in MSFS first.";
        return Traffic.StartNow(_simUtc, _user) is string desc
            ? "Starting now: " + desc
            : "Nothing to start: open a schedule first.";
    }

    /// <summary>The packages that were open at the last run.</summary>
    public void ReopenPackages()
    {
        foreach (var path in Settings.LoadedPackages.ToList())
            OpenPackage(path);
    }

    /// <summary>
    /// Opens a schedule.json or .zip and flies it with the other open packages. Opening a path that
    /// is already open replaces its earlier load. Returns null, or the reason it couldn't be loaded.
    /// </summary>
    public string? OpenPackage(string path)
    {
        try
        {
            _loaded[path] = ScheduleLoader.Load(path, AppSettings.PackagesFolder);
        }
        catch (ScheduleLoadException e)
        {
            AddLog($"Couldn't open {path}: {e.Message}");
            return e.Message;
        }
        if (!Packages.Contains(path, StringComparer.OrdinalIgnoreCase))
            Packages.Add(path);
        FlyPackages();
        return null;
    }

    /// <summary>Closes one package; the others keep flying.</summary>
    public void ClosePackage(string path)
    {
        _loaded.Remove(path);
        Packages.Remove(path);
        FlyPackages();
    }

    void FlyPackages()
    {
        if (Packages.Count == 0)
            Traffic.Unload();
        else
            Traffic.SetPackage(TrafficPackage.Merge(Packages.Select(p => _loaded[p]).ToList()));
        Settings.LoadedPackages = Packages.ToList();
        Settings.Save();
        CheckAircraft();
    }

    /// <summary>
    /// Deletes the aircraft's schedule from the traffic, from its package file, and (once it next
    /// opens) from the flight editor.
    /// </summary>
    public void DeleteSchedule(Schedule s)
    {
        if (!Traffic.RemoveSchedule(s))
            return;
        var first = s.Legs[0];
        var path = Packages.FirstOrDefault(p => _loaded[p].Schedules.Contains(s));
        if (path != null)
        {
            _loaded[path] = _loaded[path].Without(s);
            PackageEditor.RemoveSchedule(path, s.Registration, first.From, first.DepartCycleMinute);
        }
        Settings.PendingEditorDeletes.Add(new EditorDelete(s.Registration, first.From, first.DepartLabel));
        Settings.Save();
        EditorDeletesQueued?.Invoke();
    }

    /// <summary>The editor has applied the queued deletions.</summary>
    public void EditorDeletesDone()
    {
        Settings.PendingEditorDeletes.Clear();
        Settings.Save();
    }

    /// <summary>This registration flies as an aeroplane, whatever its aircraft looks like.</summary>
    public void NotHelicopter(string registration)
    {
        if (!Settings.NotHelicopters.Contains(registration, StringComparer.OrdinalIgnoreCase))
        {
            Settings.NotHelicopters.Add(registration);
            Settings.Save();
        }
        CheckAircraft();
    }

    /// <summary>
    /// Scans the MSFS 2020 and 2024 package folders and the extra folders for installed aircraft.
    /// With <paramref name="askSimAgain"/>, MSFS 2024 is also asked for its own list again.
    /// </summary>
    public async Task ScanInstalledAsync(bool askSimAgain)
    {
        if (askSimAgain)
            Bridge.RequestSimAircraftList();
        int scan = ++_scanNumber;
        IsScanning = true;
        var roots = AircraftCatalog.FindPackageRoots(
            AircraftCatalog.UserCfgCandidates().Concat(AircraftCatalog.UserCfgCandidates2024()));
        roots.AddRange(Settings.ExtraAircraftFolders);
        var found = await Task.Run(() => AircraftCatalog.Scan(roots));
        // A later scan (a folder was added meanwhile) has the last word.
        if (scan != _scanNumber)
            return;
        _scanned = found;
        IsScanning = false;
        AddLog($"Found {found.Count} installed aircraft titles.");
        ShowInstalled();
    }

    void ShowInstalled()
    {
        Installed = _simList is null
            ? _scanned
            : AircraftCatalog.FromSimList(_simList, _scanned, Bridge.SimHelicopterTitles);
        CheckAircraft();
    }

    /// <summary>
    /// Tells the manager which titles are helicopters and which scheduled titles aren't installed.
    /// Only MSFS 2024's own list makes a missing title fatal: a disk scan can miss folders.
    /// </summary>
    void CheckAircraft()
    {
        var schedules = Traffic.Package?.Schedules ?? [];
        var notHeli = schedules.Where(s => Settings.NotHelicopters.Contains(s.Registration, StringComparer.OrdinalIgnoreCase))
            .Select(s => s.Title).ToHashSet(StringComparer.OrdinalIgnoreCase);
        Traffic.HelicopterTitles.Clear();
        foreach (var title in Installed.Where(a => a.IsHelicopter).Select(a => a.Title).Concat(Bridge.SimHelicopterTitles))
            if (!notHeli.Contains(title))
                Traffic.HelicopterTitles.Add(title);

        Traffic.TitleProblems.Clear();
        if (Installed.Count == 0)
            return;
        var titles = Installed.Select(a => a.Title).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var title in schedules.Select(s => s.Title).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (titles.Contains(title, StringComparer.OrdinalIgnoreCase))
                continue;
            var nearest = AircraftCatalog.Suggest(title, titles);
            Traffic.TitleProblems[title] = ($"\"{title}\" isn't installed"
                + (nearest.Count > 0 ? "; nearest: " + string.Join(", ", nearest) : ""), _simList is not null);
        }
    }

    void AddLog(string line)
    {
        LogLines.Add($"{DateTime.Now:HH:mm:ss}  {line}");
        if (LogLines.Count > 1000)
            LogLines.RemoveAt(0);
    }

    /// <summary>Saves a changed setting and tells the window.</summary>
    void SettingChanged([CallerMemberName] string? name = null)
    {
        Settings.Save();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
