/*
 * Mirrors the schedule-package JSON for System.Text.Json. Each property is bound to its camelCase
 * key through JsonPropertyName, and nested lists carry airports, schedules, legs and waypoints.
 * The classes only hold data. Initializer defaults stay in place whenever a key is absent, so
 * strings and lists are not null after reading unless the JSON gives an explicit null.
 */
using System.Text.Json.Serialization;

namespace SimpleFlightTraffic.Core;

/// <summary>Raw schedule-package JSON.</summary>
public sealed class ScheduleFile
{
    [JsonPropertyName("version")] public int Version { get; set; }
    [JsonPropertyName("format")] public string Format { get; set; } = "";
    [JsonPropertyName("package")] public string Package { get; set; } = "";
    /// <summary>
    /// Initialized to an empty list, so a package without this key can still be iterated without a
    /// null check.
    /// </summary>
    [JsonPropertyName("airports")] public List<AirportDto> Airports { get; set; } = [];
    [JsonPropertyName("schedules")] public List<ScheduleDto> Schedules { get; set; } = [];
}

public sealed class AirportDto
{
    [JsonPropertyName("icao")] public string Icao { get; set; } = "";
    [JsonPropertyName("lat")] public double Lat { get; set; }
    [JsonPropertyName("lon")] public double Lon { get; set; }
    [JsonPropertyName("elevationFt")] public double ElevationFt { get; set; }
}

public sealed class ScheduleDto
{
    [JsonPropertyName("registration")] public string Registration { get; set; } = "";
    [JsonPropertyName("aircraftId")] public string AircraftId { get; set; } = "";
    [JsonPropertyName("aircraftTitle")] public string AircraftTitle { get; set; } = "";
    /// <summary>
    /// Defaults to 100 when the key is absent, whereas a missing periodMinutes stays 0.
    /// </summary>
    [JsonPropertyName("percent")] public int Percent { get; set; } = 100;
    [JsonPropertyName("period")] public string Period { get; set; } = "";
    [JsonPropertyName("periodMinutes")] public int PeriodMinutes { get; set; }
    /// <summary>
    /// Flight rules default to IFR when the package omits them.
    /// </summary>
    [JsonPropertyName("rules")] public string Rules { get; set; } = "IFR";
    /// <summary>Aircraft livery text.</summary>
    [JsonPropertyName("aircraftLivery")] public string? AircraftLivery { get; set; }
    /// <summary>Airline callsign used by ATC for this traffic.</summary>
    [JsonPropertyName("atcAirline")] public string? AtcAirline { get; set; }
    /// <summary>Hide the tail number display (optional).</summary>
    [JsonPropertyName("hideTail")] public bool HideTail { get; set; }
    /// <summary>Schedule-level cruise speed (knots).</summary>
    [JsonPropertyName("cruiseKts")] public double CruiseKts { get; set; }
    [JsonPropertyName("legs")] public List<LegDto> Legs { get; set; } = [];
}

public sealed class LegDto
{
    [JsonPropertyName("leg")] public int Leg { get; set; }
    [JsonPropertyName("flightNumber")] public string FlightNumber { get; set; } = "";
    [JsonPropertyName("from")] public string From { get; set; } = "";
    [JsonPropertyName("to")] public string To { get; set; } = "";
    [JsonPropertyName("fromParking")] public string? FromParking { get; set; }
    [JsonPropertyName("toParking")] public string? ToParking { get; set; }
    /// <summary>
    /// The default TimeDto instances mean a leg without depart or arrive objects still has empty
    /// time text and cycle minute 0.
    /// </summary>
    [JsonPropertyName("depart")] public TimeDto Depart { get; set; } = new();
    [JsonPropertyName("arrive")] public TimeDto Arrive { get; set; } = new();
    [JsonPropertyName("blockMinutes")] public int BlockMinutes { get; set; }
    /// <summary>Per-leg cruise altitude in feet.</summary>
    [JsonPropertyName("cruiseAltFt")] public int CruiseAltFt { get; set; }
    [JsonPropertyName("distanceNm")] public double DistanceNm { get; set; }
    [JsonPropertyName("waypoints")] public List<WaypointDto> Waypoints { get; set; } = [];
    /// <summary>The leg's flight plan as .pln XML in a string field.</summary>
    [JsonPropertyName("pln")] public string Pln { get; set; } = "";
}

public sealed class TimeDto
{
    [JsonPropertyName("time")] public string Time { get; set; } = "";
    [JsonPropertyName("cycleMinute")] public int CycleMinute { get; set; }
}

public sealed class WaypointDto
{
    [JsonPropertyName("ident")] public string Ident { get; set; } = "";
    [JsonPropertyName("lat")] public double Lat { get; set; }
    [JsonPropertyName("lon")] public double Lon { get; set; }
    /// <summary>
    /// Null distinguishes a waypoint with no altitude from one at 0 ft.
    /// </summary>
    [JsonPropertyName("altFt")] public double? AltFt { get; set; }
}
