/*
 * Hosts the flight editor page in WebView2 and relays JSON messages between the page and the view
 * model. On load, InitAsync checks that the page files exist, creates a WebView2 environment with
 * a per-user data folder, maps a virtual host name onto the editor folder and navigates there; if
 * any step fails, it shows a problem panel instead. Nothing is posted until the page sends
 * "ready". After that, the installed-aircraft list is pushed whenever Installed or IsScanning
 * changes, and pending deletions are pushed whenever the view model queues them. A "fly" message
 * is saved as a zip and passed to the caller's callback, and the result is posted back as "flown".
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace SimpleFlightTraffic;

/// <summary>
/// The flight editor, as a window of its own. The web page runs inside WebView2 (Edge's engine, which is
/// part of Windows 11 and most Windows 10). The page is served straight off disk through a virtual
/// hostname and talks to the app only by message.
/// </summary>
public partial class EditorWindow : Window
{
    /// <summary>
    /// The host name resolves only inside this WebView2, through the folder mapping set up in
    /// InitAsync.
    /// </summary>
    const string Host = "editor.simpleflight.example";
    MainViewModel _vm;
    Func<string, bool> _fly;
    /// <summary>
    /// Stays false until the page sends "ready"; SendInstalled and SendDeletes do nothing before
    /// that.
    /// </summary>
    bool _ready;

    public EditorWindow(MainViewModel vm, Func<string, bool> fly)
    {
        InitializeComponent();
        _vm = vm;
        _fly = fly;
        _vm.PropertyChanged += OnVmChanged;
        // Both view-model subscriptions are removed on Closed, so a closed editor stops receiving
        // updates.
        _vm.EditorDeletesQueued += SendDeletes;
        Closed += (_, _) =>
        {
            _vm.PropertyChanged -= OnVmChanged;
            _vm.EditorDeletesQueued -= SendDeletes;
        };
        Loaded += async (_, _) => await InitAsync();

    }

    /// <summary>The editor ships inside the app folder, in an "editor" subfolder.</summary>
    public static string EditorFolder => Path.Combine(AppContext.BaseDirectory, "editor");

    /// <summary>Where built .zip files are written before being handed to the loader.</summary>
    public static string BuiltFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SimpleFlightTraffic", "Built");

    async Task InitAsync()
    {
        // A missing page shows the problem panel without the runtime button, since installing
        // WebView2 would not help.
        if (!File.Exists(Path.Combine(EditorFolder, "index.html")))
        {
            ShowProblem("The editor files are missing from the app folder (editor\\index.html). Reinstall Simple Flight Traffic to put them back.", runtime: false);
            return;
        }
        try
        {
            // A per-user data folder for WebView2, so nothing is written under Program Files and two
            // users on the same PC don't share a profile.
            var dataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SimpleFlightTraffic", "WebView2");
            // A null browser folder makes WebView2 use the installed runtime, and dataDir holds
            // the profile.
            var env = await CoreWebView2Environment.CreateAsync(null, dataDir);
            await Web.EnsureCoreWebView2Async(env);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            ShowProblem("This needs the Microsoft Edge WebView2 runtime, which is part of Windows 11 and most Windows 10 PCs but is missing here. Install it (free, from Microsoft), then open Build flights again.", runtime: true);
            return;
        }
        catch (Exception e)
        {
            ShowProblem("WebView2 failed to start: " + e.Message, runtime: true);
            return;
        }

        var core = Web.CoreWebView2;
        core.SetVirtualHostNameToFolderMapping(Host, EditorFolder, CoreWebView2HostResourceAccessKind.Allow);
        // The page only talks to us by message, and links that would open a new window go to the
        // default browser instead.
        core.WebMessageReceived += OnMessage;
        // Marking the request handled stops WebView2 from opening a window of its own.
        core.NewWindowRequested += (_, e) => { e.Handled = true; OpenInBrowser(e.Uri); };
        core.Navigate($"https://{Host}/index.html");
    }

    void ShowProblem(string text, bool runtime)
    {
        ProblemText.Text = text;
        RuntimeBtn.Visibility = runtime ? Visibility.Visible : Visibility.Collapsed;
        Problem.Visibility = Visibility.Visible;
        Web.Visibility = Visibility.Collapsed;
    }

    void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            var root = doc.RootElement;
            // A missing or null "type" becomes an empty string, which matches no case and is
            // ignored.
            var type = root.TryGetProperty("type", out var t) ? t.GetString() ?? "" : "";
            switch (type)
            {
                case "ready":
                    // Besides the aircraft list, "ready" also replays any deletions still pending
                    // from earlier sessions.
                    _ready = true;
                    SendInstalled();
                    SendDeletes();
                    SendUse();
                    break;
                case "deleted":
                    _vm.EditorDeletesDone();
                    break;
                case "rescan":
                    // Not awaited; the new list reaches the page through OnVmChanged once the scan
                    // updates Installed.
                    _ = _vm.ScanInstalledAsync(true);
                    break;
                case "addFolder":
                    AddFolder();
                    break;
                case "fly":
                    // GetProperty throws when "name" or "zip" is absent, and the catch below turns
                    // that into a failed "flown" reply.
                    Fly(root.GetProperty("name").GetString() ?? "MyTraffic",
                        root.GetProperty("zip").GetString() ?? "");
                    break;
            }
        }
        catch (Exception ex)
        {
            // Malformed JSON, a missing property, bad base64 or a failed file write in Fly all end
            // up here as a "flown" message with ok false and the exception text.
            Post(new { type = "flown", ok = false, message = "Simple Flight Traffic couldn't read that: " + ex.Message });
        }
    }

    /// <summary>
    /// Hands a built package to the loader. The zip has to be a real file the loader can read at any
    /// later point in the session, so it is written to a per-user folder.
    /// </summary>
    void Fly(string name, string base64)
    {
        // Each invalid file-name char becomes '_' and the result is trimmed, so "A/B " becomes
        // "A_B". Packages with the same cleaned name overwrite the same zip.
        var safe = string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim();
        if (safe.Length == 0) safe = "MyTraffic";

        Directory.CreateDirectory(BuiltFolder);
        var dest = Path.Combine(BuiltFolder, safe + ".zip");
        // FromBase64String throws on invalid input, and OnMessage reports that to the page.
        File.WriteAllBytes(dest, Convert.FromBase64String(base64));

        // The callback's bool alone decides which message the page gets.
        var loaded = _fly(dest);
        Post(new
        {
            type = "flown",
            ok = loaded,
            message = loaded
                ? $"Loaded “{safe}” in Simple Flight Traffic. Load a flight in MSFS near the airports, then click Start now there to see it right away."
                : "Simple Flight Traffic couldn't load these flights. Its log says why.",
        });
    }

    /// <summary>
    /// Asks for a folder to search for aircraft packages and rescans.
    /// </summary>
    async void AddFolder()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Pick a folder that contains aircraft packages (like your Community folder or an addon library)",
        };
        if (dialog.ShowDialog(this) != true)
            return;

        // The case-insensitive check prevents duplicate folders, and settings are saved only on a
        // change.
        if (!_vm.Settings.ExtraAircraftFolders.Contains(dialog.FolderName,
                StringComparer.OrdinalIgnoreCase))
        {
            _vm.Settings.ExtraAircraftFolders.Add(dialog.FolderName);
            _vm.Settings.Save();
        }
        await _vm.ScanInstalledAsync(true);
    }

    /// <summary>
    /// Removed flights are kept until the editor confirms, and replayed whenever it is (re)opened, so a
    /// close at exactly the wrong moment costs nothing.
    /// </summary>
    void SendDeletes()
    {
        // Entries stay in settings and are re-sent on every "ready" until the page answers
        // "deleted", which calls EditorDeletesDone.
        if (!_ready || Web.CoreWebView2 == null || _vm.Settings.PendingEditorDeletes.Count == 0)
            return;
        Post(new
        {
            type = "deleteFlights",
            items = _vm.Settings.PendingEditorDeletes
                .Select(d => new { reg = d.Registration, from = d.From, dep = d.Depart })
                .ToArray(),
        });
    }

    /// <summary>
    /// Sends the scanned aircraft list to the page, one line per aircraft, and whether a scan is still
    /// running. Re-sent whenever that changes, so re-scanning updates the page too.
    /// </summary>
    void SendInstalled()
    {
        if (!_ready || Web.CoreWebView2 == null)
            return;
        Post(new
        {
            type = "installed",
            scanning = _vm.IsScanning,
            lines = _vm.Installed.Select(a => a.ToListLine()).ToArray(),
        });
    }

    /// <summary>An aircraft chosen in the aircraft window, to be selected in the page for a new schedule.</summary>
    string? _useLine;

    public void UseAircraft(SimpleFlightTraffic.Core.InstalledAircraft aircraft)
    {
        _useLine = aircraft.ToListLine();
        SendUse();
    }

    /// <summary>Posted once the page is ready; the page selects that aircraft.</summary>
    void SendUse()
    {
        if (!_ready || Web.CoreWebView2 == null || _useLine == null)
            return;
        Post(new { type = "useAircraft", line = _useLine });
        _useLine = null;
    }

    void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MainViewModel.Installed) or nameof(MainViewModel.IsScanning))
            SendInstalled();
    }

    void Post(object message)
    {
        try
        {
            // Skips the post when the WebView2 core was never created.
            Web.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(message));
        }
        catch (Exception)
        {
            // The page may have navigated away or been closed; nothing useful to do with a failed post.
        }
    }

    static void OpenInBrowser(string url)
    {
        // Shell execution opens the URL with the user's default handler; failures are ignored.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }

    /// <summary>
    /// Opens the WebView2 runtime download page in the default browser.
    /// </summary>
    void Runtime_Click(object sender, RoutedEventArgs e) =>
        OpenInBrowser("https://developer.microsoft.com/microsoft-edge/webview2/#download-section");
}
