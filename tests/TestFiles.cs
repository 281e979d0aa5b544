/*
 * Holds the helpers shared by the test classes. TempDir owns a throwaway folder, and Sample builds
 * schedule.json text from anonymous objects and writes it with a placeholder plan for each leg.
 * Tests usually go Sample.Json, then Sample.Write(dir, json), then load. Where a case needs bad
 * input, they edit the JSON string with Replace in between, which only works because the
 * serialized text is compact and predictable.
 */
using System.Text.Json;

namespace SimpleFlightTraffic.Core.Tests;

/// <summary>A temporary folder that is deleted again with the test.</summary>
public sealed class TempDir : IDisposable
{
    /// <summary>
    /// Each instance creates a fresh, uniquely named folder under the system temp path, with the
    /// "sft-" prefix.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("sft-").FullName;

    public string Write(string relative, string text)
    {
        var full = System.IO.Path.Combine(Path, relative);
        // Missing parent folders are created first, so "plans/leg1.pln" or "export/schedule.json"
        // can each be written in one call.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
        return full;
    }

    /// <summary>
    /// The recursive delete takes whatever the test left inside, and throws if the folder is
    /// already gone.
    /// </summary>
    public void Dispose() => Directory.Delete(Path, recursive: true);
}

/// <summary>Sample schedule files, as Build flights exports them.</summary>
public static class Sample
{
    /// <summary>Airports about 40 nm apart: EGLL (London) and EGKK (Gatwick), plus EGSS.</summary>
    public static object[] Airports =>
    [
        new { icao = "EGLL", lat = 51.4700, lon = -0.4543, elevationFt = 83 },
        new { icao = "EGKK", lat = 51.1481, lon = -0.1903, elevationFt = 202 },
        new { icao = "EGSS", lat = 51.8850, lon = 0.2350, elevationFt = 348 },
    ];

    /// <summary>
    /// The flight number is BA plus 100 + n, so leg 1 is BA101. The plan path depends only on n, so
    /// legs with the same number in different schedules share one file.
    /// </summary>
    public static object Leg(int n, string from, string to, string dep, int depMin, string arr, int arrMin, object[]? waypoints = null) => new
    {
        leg = n, flightNumber = "BA" + (100 + n), from, to,
        depart = new { time = dep, cycleMinute = depMin },
        arrive = new { time = arr, cycleMinute = arrMin },
        cruiseAltFt = 24000, waypoints = waypoints ?? [], pln = $"plans/leg{n}.pln",
    };

    /// <summary>One aircraft flying EGLL → EGKK at 08:00–09:00 and back at 10:00–11:00, daily.</summary>
    public static object Schedule(string registration = "G-ABCD", int percent = 100, object[]? legs = null, string title = "Airbus A320 Neo Asobo") => new
    {
        registration, aircraftTitle = title, aircraftLivery = " British ", atcAirline = " Speedbird ",
        percent, period = "daily", periodMinutes = 1440, cruiseKts = 450,
        legs = legs ?? [Leg(1, "EGLL", "EGKK", "08:00", 480, "09:00", 540), Leg(2, "EGKK", "EGLL", "10:00", 600, "11:00", 660)],
    };

    /// <summary>
    /// Default options keep the property names as written and add no whitespace, which the tests'
    /// string Replace calls depend on.
    /// </summary>
    public static string Json(object[]? schedules = null, string package = "Test traffic", object[]? airports = null) =>
        JsonSerializer.Serialize(new
        {
            format = "simple-traffic-schedule", version = 1, package,
            airports = airports ?? Airports, schedules = schedules ?? [Schedule()],
        });

    /// <summary>Writes schedule.json and an empty plan for each leg it names; returns its path.</summary>
    public static string Write(TempDir dir, string json, string sub = "")
    {
        // The JSON is parsed back so that every leg it names gets a file at its pln path, under
        // sub when one is given, including hand-built legs.
        using var doc = JsonDocument.Parse(json);
        foreach (var s in doc.RootElement.GetProperty("schedules").EnumerateArray())
            foreach (var leg in s.GetProperty("legs").EnumerateArray())
                dir.Write(System.IO.Path.Combine(sub, leg.GetProperty("pln").GetString()!), "<SimBase.Document/>");
        // schedule.json is written last, under sub as well, and its full path is returned.
        return dir.Write(System.IO.Path.Combine(sub, "schedule.json"), json);
    }
}
