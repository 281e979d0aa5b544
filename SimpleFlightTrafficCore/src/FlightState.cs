/*
 * Names the lifecycle states of a scheduled flight; no transition rules are defined here.
 */
namespace SimpleFlightTraffic.Core;

public enum FlightState
{
    Waiting, Skipped, Spawning, Parked, Departing, Airborne, Landed, Done, Missed, Failed
}
