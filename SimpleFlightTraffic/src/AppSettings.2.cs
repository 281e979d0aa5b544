/*
 * Holds user preferences that round-trip through settings.json in the roaming AppData folder,
 * while the packages folder sits under local AppData instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace SimpleFlightTraffic;

public sealed class AppSettings
{
    public double RangeNm { get; set; } = 60;
    public double LeadMinutes { get; set; } = 20;
    public int MaxActive { get; set; } = 40;
    public string? LastPackage { get; set; }
    /// <summary>Have they seen the first-run "how this works" guide?</summary>
    public bool GuideShown { get; set; } = false;
    /// <summary>Extra folders to look for aircraft in, beyond MSFS's own.</summary>
    public List<string> ExtraAircraftFolders { get; set; } = new();

    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SimpleFlightTraffic");

    public static string PackagesFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SimpleFlightTraffic", "Packages");

    private static string FilePath => Path.Combine(Folder, "settings.json");

    public static AppSettings Load()
    {
        try
        {
            // A missing, unreadable or malformed file, or one holding only JSON null, falls back
            // to defaults; keys absent from the file keep their initializer values.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
        }
        catch { }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            // The JSON is written indented, and any write error is dropped, so a caller such as
            // AddFolder_Click cannot tell whether the save happened.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}
