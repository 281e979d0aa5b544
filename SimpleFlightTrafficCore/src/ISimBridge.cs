/*
 * Declares what a simulator connection must provide for AI traffic: each creation call returns a
 * uint object id, and every other member takes that id to configure, track, untrack or remove the
 * aircraft.
 */
using System.Collections.Generic;

namespace SimpleFlightTraffic.Core;

public interface ISimBridge
{
    uint CreateParked(string title, string livery, string tailNumber, string airportIcao);
    uint CreateEnroute(string title, string livery, string tailNumber, int flightNumber,
                       string planPathNoExt, double planPosition);
    void SetFlightPlan(uint objectId, string planPathNoExt);
    /// <summary>
    /// Unlike the other two creators, this one takes position, altitude, heading, ground flag and
    /// airspeed directly rather than an airport or plan path.
    /// </summary>
    uint CreateNonAtc(string title, string livery, string tailNumber, GeoPoint position,
                      double altitudeFt, double headingDeg, bool onGround, double airspeedKts);
    void SetWaypoints(uint objectId, IReadOnlyList<AiWaypoint> waypoints);
    void StartEngines(uint objectId);
    void SetAtcIdentity(uint objectId, string airline, string flightNumber);
    void Remove(uint objectId);
    void Track(uint objectId);
    void Untrack(uint objectId);
}
