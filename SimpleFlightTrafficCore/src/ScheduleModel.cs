/*
 * Defines the in-memory model built from schedule data: a Schedule owns an ordered list of Legs,
 * and each Leg carries its airports, cycle-minute times, route points and per-waypoint altitudes.
 * The required init-only properties force every creator to supply the identifying fields at
 * construction. After that, the objects cannot be reassigned.
 */
namespace SimpleFlightTraffic.Core;

/// <summary>A WGS84 position.</summary>
public sealed record GeoPoint(double Lat, double Lon);

/// <summary>One schedule's model.</summary>
public sealed class Schedule
{
    public required int Index { get; init; }
    /// <summary>Package-prefixed key; <see cref="Index"/> is only order within its own package file.</summary>
    public string Id => $"{PackageId}|{Index}";
    public string PackageId { get; init; } = "";
    public required string Registration { get; init; }
    public string Livery { get; init; } = "";
    public string AtcAirline { get; init; } = "";
    public required string Title { get; init; }
    public bool HideTail { get; init; }
    /// <summary>Cruise speed (knots).</summary>
    public double CruiseKts { get; init; } = 120;
    public required int Percent { get; init; }
    public required int PeriodMinutes { get; init; }
    public required string PeriodLabel { get; init; }
    public required IReadOnlyList<Leg> Legs { get; init; }
}

/// <summary>
/// One leg of a schedule: flight number, airports, cycle-minute times, a route
/// and its flight plan path.
/// </summary>
public sealed class Leg
{
    public required int Index { get; init; }
    public required string FlightNumber { get; init; }
    /// <summary>
    /// Keeps only the digit characters and parses them, so "AB 1234" gives 1234. A number with no
    /// digits, or too many digits to fit an int, gives 0.
    /// </summary>
    public int FlightNumberInt =>
        int.TryParse(new string(FlightNumber.Where(char.IsDigit).ToArray()), out int n) ? n : 0;
    public required string From { get; init; }
    public required string To { get; init; }
    public string? FromParking { get; init; }
    public required int DepartCycleMinute { get; init; }
    public required int ArriveCycleMinute { get; init; }
    public required string DepartLabel { get; init; }
    public required string ArriveLabel { get; init; }
    public required int CruiseAltFt { get; init; }
    /// <summary>Full ordered route.</summary>
    public required IReadOnlyList<GeoPoint> Route { get; init; }
    /// <summary>Waypoints' own altitudes in feet (null = none).</summary>
    public IReadOnlyList<double?> WaypointAltFt { get; init; } = [];
    /// <summary>Field elevation in feet at each end.</summary>
    public double FromElevFt { get; init; }
    public double ToElevFt { get; init; }
    /// <summary>Path of the leg's flight plan, without extension.</summary>
    public required string PlanPathNoExt { get; init; }
}
