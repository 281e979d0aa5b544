/*
 * Turns a schedule file into a ready-to-use traffic package. Load accepts schedule.json or a zip
 * and unpacks a zip to a folder under extractRoot. It then deserializes the file and rejects the
 * wrong format and newer versions. Resolve looks up each leg's airports, checks its flight plan
 * file and builds the legs with full routes. Each problem found this way is raised as
 * ScheduleLoadException with a readable message.
 */
using System.IO.Compression;
using System.Text.Json;

namespace SimpleFlightTraffic.Core;

/// <summary>Reads <c>schedule.json</c> and resolves it into a <see cref="TrafficPackage"/>:
/// airport references are resolved into concrete positions, and missing files are reported.</summary>
public static class ScheduleLoader
{
    public static TrafficPackage Load(string path, string extractRoot)
    {
        if (!File.Exists(path)) throw new ScheduleLoadException("File not found: " + path);
        string jsonPath = path;
        if (path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            // A zip is unpacked into a folder named after its full path, and the schedule is read from there.
            uint hash = 2166136261;
            string full = Path.GetFullPath(path).ToLowerInvariant();
            foreach (char c in full) { hash ^= c; hash *= 16777619; }
            string dest = Path.Combine(extractRoot, $"{Path.GetFileNameWithoutExtension(path)}-{hash:x8}");

            // An earlier extraction is removed first, because ExtractToDirectory will not
            // overwrite existing files and stale files from an older copy would otherwise remain.
            if (Directory.Exists(dest)) Directory.Delete(dest, recursive: true);
            Directory.CreateDirectory(dest);
            ZipFile.ExtractToDirectory(path, dest);
            // schedule.json may sit in a subfolder, and that folder becomes the base for relative
            // plan paths.
            jsonPath = Directory.EnumerateFiles(dest, "schedule.json", SearchOption.AllDirectories).FirstOrDefault()
                ?? throw new ScheduleLoadException("That zip has no schedule.json. Ask for it to be exported again with Export .zip in Build flights.");
        }
        ScheduleFile? file;
        try { file = JsonSerializer.Deserialize<ScheduleFile>(File.ReadAllText(jsonPath)); }
        catch (JsonException e) { throw new ScheduleLoadException("schedule.json can't be read: " + e.Message); }
        if (file == null || file.Format != "simple-traffic-schedule")
            throw new ScheduleLoadException("This isn't a Simple Flight Traffic schedule.json.");
        // Any version of 1 or lower is accepted.
        if (file.Version > 1)
            throw new ScheduleLoadException($"schedule.json version {file.Version} is newer than this app understands. Please update Simple Flight Traffic.");
        return Resolve(file, Path.GetDirectoryName(Path.GetFullPath(jsonPath))!);
    }

    /// <summary>
    /// Setting requirePlanFiles to false skips only the flight plan existence check; every other
    /// check still throws.
    /// </summary>
    public static TrafficPackage Resolve(ScheduleFile file, string folder, bool requirePlanFiles = true)
    {
        // Keys are upper-cased and compared ignoring case, so legs match airports in any case. Two
        // codes that differ only in case make ToDictionary throw ArgumentException.
        var airports = file.Airports.ToDictionary(a => a.Icao.ToUpperInvariant(), StringComparer.OrdinalIgnoreCase);
        var schedules = new List<Schedule>();
        for (int s = 0; s < file.Schedules.Count; s++)
        {
            ScheduleDto dto = file.Schedules[s];
            if (dto.PeriodMinutes <= 0)
                throw new ScheduleLoadException($"{dto.Registration}: missing repeat period.");
            if (dto.Legs.Count == 0) throw new ScheduleLoadException($"{dto.Registration}: no legs.");

            var legs = new List<Leg>();
            for (int l = 0; l < dto.Legs.Count; l++)
            {
                LegDto leg = dto.Legs[l];
                if (!airports.TryGetValue(leg.From, out AirportDto? from) || !airports.TryGetValue(leg.To, out AirportDto? to))
                    throw new ScheduleLoadException($"{dto.Registration} leg {leg.Leg}: airport {leg.From} or {leg.To} missing from schedule.json.");
                // Plan paths use forward slashes and are relative to the schedule's folder, so
                // plans/a.pln becomes folder\plans\a.pln on Windows.
                string pln = Path.GetFullPath(Path.Combine(folder, leg.Pln.Replace('/', Path.DirectorySeparatorChar)));
                if (requirePlanFiles && !File.Exists(pln))
                    throw new ScheduleLoadException($"{dto.Registration} leg {leg.Leg}: flight plan not found ({leg.Pln}). Keep the plans folder next to schedule.json.");

                // The route runs from the origin through the waypoints to the destination. Two
                // waypoints give four points, while WaypointAltFt holds only two altitudes, offset
                // by one from Route.
                var route = new List<GeoPoint> { new(from.Lat, from.Lon) };
                route.AddRange(leg.Waypoints.Select(w => new GeoPoint(w.Lat, w.Lon)));
                route.Add(new GeoPoint(to.Lat, to.Lon));
                legs.Add(new Leg
                {
                    Index = l,
                    FlightNumber = leg.FlightNumber,
                    From = leg.From.ToUpperInvariant(),
                    To = leg.To.ToUpperInvariant(),
                    FromParking = leg.FromParking,
                    DepartCycleMinute = leg.Depart.CycleMinute,
                    ArriveCycleMinute = leg.Arrive.CycleMinute,
                    DepartLabel = leg.Depart.Time,
                    ArriveLabel = leg.Arrive.Time,
                    CruiseAltFt = leg.CruiseAltFt,
                    Route = route,
                    WaypointAltFt = leg.Waypoints.Select(w => w.AltFt).ToList(),
                    FromElevFt = from.ElevationFt,
                    ToElevFt = to.ElevationFt,
                    PlanPathNoExt = Path.Combine(Path.GetDirectoryName(pln)!, Path.GetFileNameWithoutExtension(pln)),
                });
            }

            // A cruise speed of zero or below falls back to 120 knots. Percent is clamped, so 150
            // becomes 100 and -5 becomes 0. Livery and airline are trimmed, and null becomes an
            // empty string.
            schedules.Add(new Schedule
            {
                Index = s,
                PackageId = folder,
                Registration = dto.Registration,
                Title = dto.AircraftTitle,
                Livery = dto.AircraftLivery?.Trim() ?? "",
                AtcAirline = dto.AtcAirline?.Trim() ?? "",
                HideTail = dto.HideTail,
                CruiseKts = dto.CruiseKts > 0 ? dto.CruiseKts : 120,
                Percent = Math.Clamp(dto.Percent, 0, 100),
                PeriodMinutes = dto.PeriodMinutes,
                PeriodLabel = dto.Period,
                Legs = legs,
            });
        }
        // Without a package name, the folder's name is used; for a zip this is the extraction
        // folder, such as name-hash.
        return new TrafficPackage
        {
            Name = string.IsNullOrWhiteSpace(file.Package) ? Path.GetFileName(folder) : file.Package!,
            Folder = folder,
            Schedules = schedules,
            Airports = airports,
        };
    }
}

/// <summary>
/// Holds a message meant for the user; Load and Resolve raise it for each schedule problem they
/// check.
/// </summary>
public sealed class ScheduleLoadException : Exception
{
    public ScheduleLoadException(string message) : base(message) { }
}
