namespace SimpleFlightTraffic.Core;

/// <summary>A single waypoint on a custom AI flight plan.</summary>
public sealed record AiWaypoint(double Lat, double Lon, double AltFt, double Kts, bool Agl = false, bool OnGround = false);
