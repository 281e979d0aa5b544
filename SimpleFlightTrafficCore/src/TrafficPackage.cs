/*
 * Bundles a package's schedules with an airport table keyed by ICAO code and offers two ways to
 * derive a new package: Merge combines several packages into one, and Without drops one schedule,
 * matched by reference.
 */
namespace SimpleFlightTraffic.Core;

/// <summary>Everything that makes up one schedule package: its schedules and its airport table.</summary>
public sealed class TrafficPackage
{
    /// <summary>The package name; merged packages are named by joining their names.</summary>
    public required string Name { get; init; }
    public required string Folder { get; init; }
    public required IReadOnlyList<Schedule> Schedules { get; init; }
    public required IReadOnlyDictionary<string, AirportDto> Airports { get; init; }

    /// <summary>One package passes through unchanged; several become one consolidated package.</summary>
    public static TrafficPackage Merge(IReadOnlyList<TrafficPackage> packages)
    {
        // A single package is returned as the same object, not a copy.
        if (packages.Count == 1) return packages[0];
        var airports = new Dictionary<string, AirportDto>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in packages)
            foreach (var (icao, dto) in p.Airports) airports.TryAdd(icao, dto);
        // Schedules are concatenated in package order, and the folder is taken from the first
        // package.
        return new TrafficPackage
        {
            Name = string.Join(" + ", packages.Select(p => p.Name)),
            Folder = packages[0].Folder,
            Schedules = packages.SelectMany(p => p.Schedules).ToList(),
            Airports = airports,
        };
    }

    /// <summary>A copy with one schedule removed.</summary>
    public TrafficPackage Without(Schedule s) => new()
    {
        Name = Name, Folder = Folder, Airports = Airports,
        Schedules = Schedules.Where(x => !ReferenceEquals(x, s)).ToList(),
    };
}
