/*
 * Turns a schedule.json, given directly or packed in an exported zip, into a TrafficPackage. Load
 * handles unpacking, deserialization and the format and version checks, then passes the parsed
 * file and the JSON's folder to Resolve. Resolve checks each schedule and leg, looks up airports,
 * resolves plan paths against that folder and builds each leg's route. The problems it checks for
 * are raised as ScheduleLoadException with a message meant for the user.
 */
using System.IO.Compression;
using System.Text.Json;

namespace SimpleFlightTraffic.Core;

public sealed class ScheduleLoadException : Exception
{
    public ScheduleLoadException(string message) : base(message) { }
}

public static class ScheduleLoader
{
    /// <summary>
    /// <paramref name="path"/> may be a schedule.json pointing at a plans folder, or a .zip that the
    /// Compiler exported with the plans packed inside it. Zips get unpacked into <paramref name="extractRoot"/>.
    /// </summary>
    public static TrafficPackage Load(string path, string extractRoot)
    {
        if (!File.Exists(path)) throw new ScheduleLoadException($"File not found: {path}");

        string jsonPath = path;
        if (path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            // traffic.zip under extractRoot unpacks to extractRoot/traffic.
            string dest = Path.Combine(extractRoot, Path.GetFileNameWithoutExtension(path));
            // ExtractToDirectory throws when a file it would write already exists, so clearing the
            // earlier copy lets the same zip be loaded again.
            if (Directory.Exists(dest)) Directory.Delete(dest, true);
            Directory.CreateDirectory(dest);
            ZipFile.ExtractToDirectory(path, dest);
            // Searches subfolders too, since the zip may wrap schedule.json in a top-level folder;
            // the first match found is used.
            jsonPath = Directory.EnumerateFiles(dest, "schedule.json", SearchOption.AllDirectories).FirstOrDefault()
                       ?? throw new ScheduleLoadException("That zip has no schedule.json. Export it again from Simple Traffic Compiler.");
        }

        ScheduleFile file;
        try
        {
            // A JSON literal null still deserializes to null; the check below catches it.
            file = JsonSerializer.Deserialize<ScheduleFile>(File.ReadAllText(jsonPath))!;
        }
        catch (JsonException ex)
        {
            // Only malformed JSON is wrapped here; errors from reading the file pass through
            // unchanged.
            throw new ScheduleLoadException("schedule.json can't be read: " + ex.Message);
        }

        if (file is null || file.Format != "simple-traffic-schedule")
            throw new ScheduleLoadException("This isn't a Simple Traffic Compiler schedule.json.");
        // Versions up to 1, including 0, are accepted.
        if (file.Version > 1)
            throw new ScheduleLoadException($"schedule.json version {file.Version} is newer than this app understands. Please update Simple Flight Traffic.");

        // Plan paths in Resolve are resolved against this absolute folder.
        string folder = Path.GetDirectoryName(Path.GetFullPath(jsonPath))!;
        return Resolve(file, folder);
    }

    /// <summary>
    /// Passing false for requirePlanFiles skips the plan-file existence check; paths are still
    /// built.
    /// </summary>
    public static TrafficPackage Resolve(ScheduleFile file, string folder, bool requirePlanFiles = true)
    {
        // Upper-cased keys plus a case-insensitive comparer let a leg's "egll" match "EGLL"; two
        // airports whose codes differ only by case make ToDictionary throw.
        var airports = file.Airports.ToDictionary(a => a.Icao.ToUpperInvariant(), StringComparer.OrdinalIgnoreCase);
        var schedules = new List<Schedule>();

        for (int si = 0; si < file.Schedules.Count; si++)
        {
            ScheduleDto s = file.Schedules[si];
            if (s.PeriodMinutes <= 0) throw new ScheduleLoadException($"{s.Registration}: missing repeat period.");
            if (s.Legs.Count == 0) throw new ScheduleLoadException($"{s.Registration}: no legs.");

            var legs = new List<Leg>();
            for (int i = 0; i < s.Legs.Count; i++)
            {
                LegDto l = s.Legs[i];
                // Both ends must be listed airports, since their coordinates start and end the
                // route.
                if (!airports.TryGetValue(l.From, out var fromAp) || !airports.TryGetValue(l.To, out var toAp))
                    throw new ScheduleLoadException($"{s.Registration} leg {l.Leg}: airport {l.From} or {l.To} missing from schedule.json.");

                // GetFullPath also collapses segments such as "..", giving an absolute path.
                string planPath = Path.GetFullPath(Path.Combine(folder, l.Pln.Replace('/', Path.DirectorySeparatorChar)));
                if (requirePlanFiles && !File.Exists(planPath))
                    throw new ScheduleLoadException($"{s.Registration} leg {l.Leg}: flight plan not found ({l.Pln}). Keep the plans folder next to schedule.json.");

                var route = new List<GeoPoint> { new(fromAp.Lat, fromAp.Lon) };
                route.AddRange(l.Waypoints.Select(w => new GeoPoint(w.Lat, w.Lon)));
                route.Add(new GeoPoint(toAp.Lat, toAp.Lon));

                // Index is the leg's position in the list, not the file's leg number; From and To
                // are upper-cased to match the airport keys.
                legs.Add(new Leg
                {
                    Index = i,
                    FlightNumber = l.FlightNumber,
                    From = l.From.ToUpperInvariant(),
                    To = l.To.ToUpperInvariant(),
                    FromParking = l.FromParking,
                    DepartCycleMinute = l.Depart.CycleMinute,
                    ArriveCycleMinute = l.Arrive.CycleMinute,
                    DepartLabel = l.Depart.Time,
                    ArriveLabel = l.Arrive.Time,
                    CruiseAltFt = l.CruiseAltFt,
                    Route = route,
                    PlanPathNoExt = Path.Combine(Path.GetDirectoryName(planPath)!, Path.GetFileNameWithoutExtension(planPath)),
                });
            }

            schedules.Add(new Schedule
            {
                Index = si,
                Registration = s.Registration,
                Title = s.AircraftTitle,
                Percent = Math.Clamp(s.Percent, 0, 100),
                PeriodMinutes = s.PeriodMinutes,
                PeriodLabel = s.Period,
                Legs = legs,
            });
        }

        return new TrafficPackage
        {
            Name = string.IsNullOrWhiteSpace(file.Package) ? Path.GetFileName(folder) : file.Package,
            Folder = folder,
            Schedules = schedules,
            Airports = airports,
        };
    }
}
