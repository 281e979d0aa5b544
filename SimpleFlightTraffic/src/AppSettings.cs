/*
 * Holds user settings as a plain object that System.Text.Json round-trips through settings.json in
 * the roaming app data folder. Load returns defaults when the file is missing, unreadable or
 * deserializes to null. Save writes the whole object back, indented, and ignores failures. Callers
 * change the public properties and lists directly and must call Save afterwards, because nothing
 * is persisted until they do.
 */
using System.IO;
using System.Text.Json;

namespace SimpleFlightTraffic;

/// <summary>
/// Positional record with value equality on its three strings; it is serialized as an object with
/// Registration, From and Depart properties.
/// </summary>
public sealed record EditorDelete(string Registration, string From, string Depart);

/// <summary>
/// Settings remembered between runs. Stored as JSON in the user's app data folder, so it works even
/// when the app itself is installed somewhere read-only.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// Settings and the crash log go under roaming app data, while packages live under local app
    /// data.
    /// </summary>
    public static string Folder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SimpleFlightTraffic");

    /// <summary>Per-user folder that holds packages.</summary>
    public static string PackagesFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SimpleFlightTraffic", "Packages");

    static string FilePath => Path.Combine(Folder, "settings.json");

    /// <summary>
    /// Initializer values act as defaults both for a fresh install and for properties absent from
    /// an older file, because the deserializer only sets properties that are present in the JSON.
    /// </summary>
    public double RangeNm { get; set; } = 60;
    public double LeadMinutes { get; set; } = 20;
    public int MaxActive { get; set; } = 40;

    public List<string> LoadedPackages { get; set; } = new();

    public bool ParkAfterLanding { get; set; } = true;

    /// <summary>Extra folders searched for installed aircraft, in addition to the usual suspects.</summary>
    public List<string> ExtraAircraftFolders { get; set; } = new();
    public string LastPackage { get; set; } = "";
    public bool GuideShown { get; set; }

    /// <summary>
    /// Registrations the player has said aren't helicopters but come back classed as one. Kept by
    /// registration alone, so it also holds for any other traffic that reuses the callsign.
    /// </summary>
    public List<string> NotHelicopters { get; set; } = new();

    /// <summary>
    /// Flights the player has asked to remove from the editor, keyed by registration + route, and
    /// re-sent to the editor on every open until it confirms.
    /// </summary>
    public List<EditorDelete> PendingEditorDeletes { get; set; } = new();

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new();
        }
        catch
        {
            // A settings file we can't read isn't worth a crash dialog on startup.
        }
        return new();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            // Replaces the whole file on each save.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}
