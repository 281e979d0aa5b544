/*
 * Mirror the JSON shapes of schedule.json for System.Text.Json, with each JsonPropertyName fixing
 * the camelCase key. Defaults of empty strings, new lists and new TimeDto objects keep those
 * properties non-null when a key is absent. ScheduleLoader.Resolve reads these into Leg values.
 */
using System.Text.Json.Serialization;

namespace SimpleFlightTraffic.Core;

public sealed class LegDto
{
    [JsonPropertyName("leg")] public int Leg { get; set; }
    [JsonPropertyName("flightNumber")] public string FlightNumber { get; set; } = "";
    [JsonPropertyName("from")] public string From { get; set; } = "";
    [JsonPropertyName("to")] public string To { get; set; } = "";
    [JsonPropertyName("fromParking")] public string? FromParking { get; set; }
    [JsonPropertyName("toParking")] public string? ToParking { get; set; }
    /// <summary>
    /// A missing time object gives cycle minute 0 and an empty label, not null.
    /// </summary>
    [JsonPropertyName("depart")] public TimeDto Depart { get; set; } = new();
    [JsonPropertyName("arrive")] public TimeDto Arrive { get; set; } = new();
    [JsonPropertyName("blockMinutes")] public int BlockMinutes { get; set; }
    [JsonPropertyName("cruiseAltFt")] public int CruiseAltFt { get; set; }
    [JsonPropertyName("distanceNm")] public double DistanceNm { get; set; }
    /// <summary>
    /// With no waypoints, Resolve builds a two-point route straight from one airport to the other.
    /// </summary>
    [JsonPropertyName("waypoints")] public List<WaypointDto> Waypoints { get; set; } = new();
    /// <summary>
    /// Relative to the folder holding schedule.json; Resolve turns '/' into the platform separator.
    /// </summary>
    [JsonPropertyName("pln")] public string Pln { get; set; } = "";
}

public sealed class TimeDto
{
    [JsonPropertyName("cycleMinute")] public int CycleMinute { get; set; }
    [JsonPropertyName("time")] public string Time { get; set; } = "";
}

public sealed class WaypointDto
{
    [JsonPropertyName("lat")] public double Lat { get; set; }
    [JsonPropertyName("lon")] public double Lon { get; set; }
    [JsonPropertyName("ident")] public string Ident { get; set; } = "";
    /// <summary>
    /// Nullable, so an absent altitude stays null instead of reading as 0.
    /// </summary>
    [JsonPropertyName("altFt")] public double? AltFt { get; set; }
}
