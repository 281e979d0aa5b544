/*
 * Collects the traffic tunables as mutable properties whose initializers supply the defaults, so a
 * new instance works as it is and each value can be changed afterwards. Units differ by property:
 * range is in nautical miles; lead, reuse and overrun windows are in minutes; creation and ground
 * timings are in seconds; the listing horizon is in hours.
 */
namespace SimpleFlightTraffic.Core;

/// <summary>Runtime tunables with built-in defaults.</summary>
public sealed class TrafficOptions
{
    /// <summary>Range in NM.</summary>
    public double RangeNm { get; set; } = 60;
    /// <summary>Create this many minutes before the departure time.</summary>
    public double LeadMinutes { get; set; } = 20;
    /// <summary>Turnaround reuse window in minutes.</summary>
    public double TurnaroundReuseMinutes { get; set; } = 120;
    /// <summary>Minutes past the arrival time after which an active object is considered overrun.</summary>
    public double OverrunMinutes { get; set; } = 45;
    /// <summary>A pending creation with no response within this many seconds is abandoned.</summary>
    public double CreateTimeoutSeconds { get; set; } = 20;
    /// <summary>
    /// On by default. It is a switch with no unit, unlike its neighbours.
    /// </summary>
    public bool ParkAfterLanding { get; set; } = true;
    /// <summary>Seconds an aircraft must have been still on the ground.</summary>
    public double ParkedStillSeconds { get; set; } = 90;
    /// <summary>Seconds an aircraft dwells at its arrival gate.</summary>
    public double GateDwellSeconds { get; set; } = 180;
    /// <summary>Longest an arrival may stay in taxi-in, in seconds.</summary>
    public double TaxiInMaxSeconds { get; set; } = 1200;
    /// <summary>Seconds a concluded aircraft is kept in the sim before removal.</summary>
    public double LandedLingerSeconds { get; set; } = 240;
    /// <summary>How far ahead, in hours, schedules are listed.</summary>
    public double ListAheadHours { get; set; } = 24;
    /// <summary>Cap on active traffic aircraft.</summary>
    public int MaxActive { get; set; } = 40;
}
