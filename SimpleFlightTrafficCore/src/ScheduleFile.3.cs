/*
 * Declares the JSON layout of a schedule file for System.Text.Json: a root with version, format,
 * package, an airport list and a schedule list, and each schedule with its aircraft, timing, rules
 * and legs. Each JsonPropertyName fixes the key read and written, so C# properties can be renamed
 * freely, but changing an attribute string stops existing files from mapping. Lists start empty
 * and strings as "" so an absent key leaves an empty value, not null.
 */
using System.Text.Json.Serialization;

namespace SimpleFlightTraffic.Core;

public sealed class ScheduleFile
{
    [JsonPropertyName("version")]
    public int Version { get; set; }

    [JsonPropertyName("format")]
    public string Format { get; set; } = "";

    [JsonPropertyName("package")]
    public string Package { get; set; } = "";

    [JsonPropertyName("airports")]
    public List<AirportDto> Airports { get; set; } = new();

    [JsonPropertyName("schedules")]
    public List<ScheduleDto> Schedules { get; set; } = new();
}

public sealed class AirportDto
{
    [JsonPropertyName("lat")]
    public double Lat { get; set; }

    [JsonPropertyName("lon")]
    public double Lon { get; set; }

    [JsonPropertyName("elevationFt")]
    public double ElevationFt { get; set; }

    [JsonPropertyName("icao")]
    public string Icao { get; set; } = "";
}

public sealed class ScheduleDto
{
    [JsonPropertyName("cruiseKts")]
    public double CruiseKts { get; set; }

    [JsonPropertyName("periodMinutes")]
    public int PeriodMinutes { get; set; }

    [JsonPropertyName("registration")]
    public string Registration { get; set; } = "";

    [JsonPropertyName("aircraftId")]
    public string AircraftId { get; set; } = "";

    [JsonPropertyName("aircraftTitle")]
    public string AircraftTitle { get; set; } = "";

    /// <summary>
    /// An absent "percent" stays 100 and an absent "rules" stays "IFR".
    /// </summary>
    [JsonPropertyName("percent")]
    public int Percent { get; set; } = 100;

    [JsonPropertyName("period")]
    public string Period { get; set; } = "";

    [JsonPropertyName("rules")]
    public string Rules { get; set; } = "IFR";

    [JsonPropertyName("legs")]
    public List<LegDto> Legs { get; set; } = new();
}
