/*
 * Exercises ScheduleLoader, which turns a schedule.json, bare or inside a zip, into a package of
 * schedules and legs with airports, routes, elevations and plan paths resolved. The happy paths
 * check the resolved fields and how a zip is unpacked into the extract folder. A table of broken
 * inputs checks that each failure surfaces as a ScheduleLoadException with a readable message.
 * Resolve is also called directly on a deserialized ScheduleFile, skipping plan files on disk.
 */
namespace SimpleFlightTraffic.Core.Tests;

public class ScheduleLoaderTests
{
    [Fact]
    public void Load_reads_a_schedule_json_with_its_plans_folder()
    {
        using var dir = new TempDir();
        // The json sits at the TempDir root with plans/leg1.pln and leg2.pln beside it. Plan paths
        // resolve from that folder, not from the extract folder passed in.
        var path = Sample.Write(dir, Sample.Json());

        var pkg = ScheduleLoader.Load(path, Path.Combine(dir.Path, "extract"));

        Assert.Equal("Test traffic", pkg.Name);
        Assert.Equal(3, pkg.Airports.Count);
        var s = Assert.Single(pkg.Schedules);
        Assert.Equal(("G-ABCD", "Airbus A320 Neo Asobo", 1440, 450d), (s.Registration, s.Title, s.PeriodMinutes, s.CruiseKts));
        Assert.Equal(2, s.Legs.Count);
        var leg = s.Legs[1];
        // Legs[1] is the return flight. Its flight number, cycle minutes 600–660 and label "10:00"
        // come straight from the depart and arrive objects.
        Assert.Equal(("BA102", "EGKK", "EGLL", 600, 660, "10:00"), (leg.FlightNumber, leg.From, leg.To, leg.DepartCycleMinute, leg.ArriveCycleMinute, leg.DepartLabel));
        // With no waypoints the route is just the two airports' coordinates. The elevations come
        // from the airports table: EGKK 202 ft, EGLL 83 ft.
        Assert.Equal([new GeoPoint(51.1481, -0.1903), new GeoPoint(51.4700, -0.4543)], leg.Route);
        Assert.Equal((202d, 83d), (leg.FromElevFt, leg.ToElevFt));
        // PlanPathNoExt is the pln path resolved against the json's folder with ".pln" stripped,
        // so callers add the extension themselves.
        Assert.Equal(Path.Combine(dir.Path, "plans", "leg2"), leg.PlanPathNoExt);
    }
}

public class ScheduleLoaderZipAndErrorTests
{
    [Fact]
    public void A_zip_whose_schedule_json_sits_in_a_subfolder_resolves_plans_from_there()
    {
        using var dir = new TempDir();
        using var source = new TempDir();
        // An empty package name forces a fallback name, and all files sit under export/ inside the
        // zip.
        Sample.Write(source, Sample.Json(package: ""), "export");
        var zip = Path.Combine(dir.Path, "Summer.zip");
        System.IO.Compression.ZipFile.CreateFromDirectory(source.Path, zip);
        var extract = Path.Combine(dir.Path, "extract");

        var pkg = ScheduleLoader.Load(zip, extract);
        // Deleting the source means the second load can only find plans in the extract folder. The
        // folder is then recreated because TempDir.Dispose deletes it and Directory.Delete throws
        // on a missing folder.
        Directory.Delete(source.Path, true);
        Directory.CreateDirectory(source.Path);
        var again = ScheduleLoader.Load(zip, extract);

        // Both loads share one extract subfolder whose name starts with the zip's name and a dash.
        // Loading again does not leave a second folder.
        var folder = Assert.Single(Directory.GetDirectories(extract));
        Assert.StartsWith("Summer-", Path.GetFileName(folder));
        Assert.Equal(Path.Combine(folder, "export"), pkg.Folder);
        // The blank package name falls back to the name of the folder holding schedule.json,
        // "export", not to the zip name.
        Assert.Equal("export", pkg.Name);
        Assert.Equal(Path.Combine(folder, "export", "plans", "leg1"), pkg.Schedules[0].Legs[0].PlanPathNoExt);
        Assert.True(File.Exists(again.Schedules[0].Legs[1].PlanPathNoExt + ".pln"));
    }

    /// <summary>
    /// Each message is checked with StartsWith, so it only has to be the opening of the exception
    /// message.
    /// </summary>
    public static TheoryData<string, string> Problems => new()
    {
        { "missing file", "File not found" },
        { "zip without schedule.json", "That zip has no schedule.json" },
        { "unreadable JSON", "schedule.json can't be read" },
        { "wrong format", "This isn't a Simple Flight Traffic schedule.json." },
        { "newer version", "schedule.json version 2 is newer than this app understands" },
        { "airport missing", "G-ABCD leg 1: airport EGLL or EGPH missing from schedule.json." },
        { "plan missing", "G-ABCD leg 2: flight plan not found (plans/leg2.pln)" },
        { "no repeat period", "G-ABCD: missing repeat period." },
        { "no legs", "G-ABCD: no legs." },
    };

    [Theory]
    [MemberData(nameof(Problems))]
    public void Each_problem_is_a_ScheduleLoadException_with_a_readable_message(string problem, string message)
    {
        using var dir = new TempDir();
        var path = Path.Combine(dir.Path, "schedule.json");
        // "missing file" has no case, so nothing is written and path names a schedule.json that
        // does not exist.
        switch (problem)
        {
            case "zip without schedule.json":
                dir.Write("src/readme.txt", "hello");
                path = Path.Combine(dir.Path, "x.zip");
                System.IO.Compression.ZipFile.CreateFromDirectory(Path.Combine(dir.Path, "src"), path);
                break;
            case "unreadable JSON": dir.Write("schedule.json", "{ \"format\": "); break;
            case "wrong format": dir.Write("schedule.json", Sample.Json().Replace("simple-traffic-schedule", "other")); break;
            // The Replace relies on JsonSerializer's compact output, where "version":1 has no
            // space.
            case "newer version": dir.Write("schedule.json", Sample.Json().Replace("\"version\":1", "\"version\":2")); break;
            case "airport missing":
                // EGPH is not in Sample.Airports, so leg 1 names an airport the file lacks.
                Sample.Write(dir, Sample.Json([Sample.Schedule(legs: [Sample.Leg(1, "EGLL", "EGPH", "08:00", 480, "09:00", 540)])]));
                break;
            case "plan missing":
                Sample.Write(dir, Sample.Json());
                File.Delete(Path.Combine(dir.Path, "plans", "leg2.pln"));
                break;
            case "no repeat period": Sample.Write(dir, Sample.Json().Replace("\"periodMinutes\":1440", "\"periodMinutes\":0")); break;
            case "no legs": Sample.Write(dir, Sample.Json([Sample.Schedule(legs: [])])); break;
        }

        var e = Assert.Throws<ScheduleLoadException>(() => ScheduleLoader.Load(path, Path.Combine(dir.Path, "extract")));
        Assert.StartsWith(message, e.Message);
    }

    [Fact]
    public void Resolve_fills_defaults_clamps_the_percentage_and_trims_the_names()
    {
        // Percent 150 and −5 lie outside 0–100, and package " " is blank once trimmed. The Replace
        // removes every "cruiseKts":450, so both schedules fall back to a default speed.
        var json = Sample.Json([Sample.Schedule(percent: 150), Sample.Schedule("G-LOW", percent: -5)], package: " ")
            .Replace("\"cruiseKts\":450,", "");
        // requirePlanFiles: false lets Resolve work from a folder that does not exist, so no pln
        // file is checked.
        var pkg = ScheduleLoader.Resolve(System.Text.Json.JsonSerializer.Deserialize<ScheduleFile>(json)!, "/data/Summer traffic", requirePlanFiles: false);

        Assert.Equal("Summer traffic", pkg.Name);
        // 150 clamps to 100 and −5 clamps to 0.
        Assert.Equal([100, 0], pkg.Schedules.Select(s => s.Percent));
        // A missing cruise speed becomes 120 kt, and the space-padded livery and airline from
        // Sample.Schedule come back trimmed.
        Assert.All(pkg.Schedules, s => Assert.Equal((120d, "British", "Speedbird"), (s.CruiseKts, s.Livery, s.AtcAirline)));
        // Each Id joins the folder and the schedule's zero-based index with "|".
        Assert.Equal(["/data/Summer traffic|0", "/data/Summer traffic|1"], pkg.Schedules.Select(s => s.Id));
    }
}
