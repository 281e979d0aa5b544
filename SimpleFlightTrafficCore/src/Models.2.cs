/*
 * Holds the resolved, ready-to-fly traffic model: a package owns its schedules and the airports
 * they use, each schedule owns its ordered legs, and each leg carries cycle-minute times, cruise
 * altitude, a ground route and its plan path. Every property except FromParking is required and
 * init-only, so values are set when the object is built.
 */
namespace SimpleFlightTraffic.Core;

/// <summary>A point on the ground, in degrees. Altitudes live on the Leg.</summary>
public sealed record GeoPoint(double Lat, double Lon);

/// <summary>A schedule file made ready to fly: airports resolved, plan paths checked.</summary>
public sealed class TrafficPackage
{
    public required string Name { get; init; }
    public required string Folder { get; init; }
    public required IReadOnlyList<Schedule> Schedules { get; init; }
    public required IReadOnlyDictionary<string, AirportDto> Airports { get; init; }
}

public sealed class Schedule
{
    public required int Index { get; init; }
    public required string Registration { get; init; }
    public required string Title { get; init; }
    public required int Percent { get; init; }
    public required int PeriodMinutes { get; init; }
    public required string PeriodLabel { get; init; }
    public required IReadOnlyList<Leg> Legs { get; init; }
}

public sealed class Leg
{
    public required int Index { get; init; }
    public required string FlightNumber { get; init; }
    public required string From { get; init; }
    public required string To { get; init; }
    public string? FromParking { get; init; }
    public required int DepartCycleMinute { get; init; }
    public required int ArriveCycleMinute { get; init; }
    public required string DepartLabel { get; init; }
    public required string ArriveLabel { get; init; }
    public required int CruiseAltFt { get; init; }
    /// <summary>
    /// Resolve fills this with the departure airport, then each waypoint, then the arrival airport,
    /// so it always holds at least two points.
    /// </summary>
    public required IReadOnlyList<GeoPoint> Route { get; init; }
    /// <summary>
    /// The plan file's full path with its extension removed.
    /// </summary>
    public required string PlanPathNoExt { get; init; }

    /// <summary>
    /// Keeps only the digits and parses them, so "AB 123" gives 123; with no digits, or too many
    /// digits for an int, it gives 0.
    /// </summary>
    public int FlightNumberInt => int.TryParse(new string(FlightNumber.Where(char.IsDigit).ToArray()), out var n) ? n : 0;
}
