/*
 * Runs the flight editor's package.js in the Jint JavaScript engine to turn a typed editor model
 * into a Base64 zip. The zip is written to disk and read back with ScheduleLoader, and the test
 * checks that the schedule, legs and flight plans come out as entered. The airport codes, numbers
 * and cycle minutes are normalized along the way.
 */
using System.Runtime.CompilerServices;

namespace SimpleFlightTraffic.Core.Tests;

/// <summary>The flight editor page's own script builds the package that "fly" and Export .zip send.</summary>
public class EditorPageTests
{
    /// <summary>
    /// CallerFilePath holds this source file's path at build time, so the script is found in the
    /// source tree rather than the build output. The lookup breaks if either folder moves.
    /// </summary>
    static string EditorScript([CallerFilePath] string here = "") =>
        File.ReadAllText(Path.Combine(Path.GetDirectoryName(here)!, "..", "SimpleFlightTraffic", "editor", "package.js"));

    /// <summary>What the page keeps for a two-leg evening schedule, as the user typed it.</summary>
    const string Model = """
        { "name": "Evening shuttle",
          "airports": [ { "icao": "egll", "lat": "51.47", "lon": "-0.4543", "elevationFt": "83" },
                        { "icao": "EGKK", "lat": "51.1481", "lon": "-0.1903", "elevationFt": "202" },
                        { "icao": "EGSS", "lat": "51.885", "lon": "0.235", "elevationFt": "348" } ],
          "schedules": [ { "registration": "G-EUPT", "title": "Airbus A320 Neo Asobo", "livery": "British Airways",
                           "atcAirline": "Speedbird", "percent": "60", "cruiseKts": 450,
                           "legs": [ { "flightNumber": "BA2760", "from": "EGLL", "to": "egkk", "depart": "22:00", "arrive": "23:10", "cruiseAltFt": "24000" },
                                     { "flightNumber": "BA2761", "from": "EGKK", "to": "EGLL", "depart": "23:50", "arrive": "00:40", "cruiseAltFt": "22000" } ] } ] }
        """;

    [Fact]
    public void The_page_builds_a_zip_that_ScheduleLoader_loads_as_entered()
    {
        var engine = new Jint.Engine().Execute(EditorScript());
        // Model is spliced in as a JavaScript object literal, and the function's result is Base64
        // text.
        var zip = Convert.FromBase64String(engine.Evaluate($"packageZipBase64({Model})").ToString());
        using var dir = new TempDir();
        var path = Path.Combine(dir.Path, "Evening shuttle.zip");
        File.WriteAllBytes(path, zip);

        var pkg = ScheduleLoader.Load(path, Path.Combine(dir.Path, "extract"));

        Assert.Equal("Evening shuttle", pkg.Name);
        Assert.Equal(["EGKK", "EGLL"], pkg.Airports.Keys.Order());
        Assert.Equal(202, pkg.Airports["EGKK"].ElevationFt);
        var s = Assert.Single(pkg.Schedules);
        Assert.Equal(("G-EUPT", "Airbus A320 Neo Asobo", "British Airways", "Speedbird", 60, 450d, 1440),
            (s.Registration, s.Title, s.Livery, s.AtcAirline, s.Percent, s.CruiseKts, s.PeriodMinutes));
        // The cycle minutes count from midnight of the 1440-minute period: 22:00 is 1320, and the
        // second leg's 00:40 arrival falls after midnight, so it becomes 1440 + 40 = 1480.
        Assert.Equal(
            [("BA2760", "EGLL", "EGKK", "22:00", 1320, "23:10", 1390, 24000), ("BA2761", "EGKK", "EGLL", "23:50", 1430, "00:40", 1480, 22000)],
            s.Legs.Select(l => (l.FlightNumber, l.From, l.To, l.DepartLabel, l.DepartCycleMinute, l.ArriveLabel, l.ArriveCycleMinute, l.CruiseAltFt)));
        // The loader gives each leg a plan path without an extension; the .pln file is expected
        // beside it with the leg's own airports and altitude.
        var plan = File.ReadAllText(s.Legs[1].PlanPathNoExt + ".pln");
        Assert.Contains("<DepartureID>EGKK</DepartureID>", plan);
        Assert.Contains("<DestinationID>EGLL</DestinationID>", plan);
        Assert.Contains("<CruisingAlt>22000</CruisingAlt>", plan);
    }
}
