/*
 * Holds the live state of one scheduled leg on one daily cycle. The schedule, leg, cycle number
 * and absolute sim-minute departure and arrival are fixed at creation; the mutable properties
 * record how the simulator object is progressing. State, Note, DistanceNm, AtcCallsign and
 * AltitudeFt go through Set, which raises PropertyChanged only when the value really changes, so
 * bound views refresh without redundant events. The remaining mutable properties are plain
 * auto-properties and raise nothing. A change to State also raises a change for IsActive, because
 * IsActive is derived from State.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SimpleFlightTraffic.Core;

/// <summary>
/// One enabled leg of one schedule on its current daily cycle.
/// State changes are observable (INotifyPropertyChanged).
/// </summary>
public sealed class FlightInstance : INotifyPropertyChanged
{
    public required Schedule Schedule { get; init; }
    public required Leg Leg { get; init; }

    /// <summary>The cycle index this instance is for.</summary>
    public required long Cycle { get; init; }

    /// <summary>Departure and arrival in simulation minutes.</summary>
    public required double DepartAbs { get; init; }
    public required double ArriveAbs { get; init; }

    /// <summary>
    /// Combines the schedule id, leg index and cycle, so the same leg on different cycles gets
    /// distinct keys. Schedule.Id already holds the package id and a '|', for example
    /// "Main|3:2:8123".
    /// </summary>
    public string Key => $"{Schedule.Id}:{Leg.Index}:{Cycle}";
    public string Registration => Schedule.Registration;
    public string Flight => Leg.FlightNumber;
    public string Route => $"{Leg.From} → {Leg.To}";
    public string Title => Schedule.Title;
    public string Livery => Schedule.Livery;
    /// <summary>
    /// The livery is appended after a middle dot only when it is non-empty. With title "X" and an
    /// empty livery the text is just "X".
    /// </summary>
    public string AircraftText => Schedule.Livery.Length > 0 ? $"{Schedule.Title} · {Schedule.Livery}" : Schedule.Title;

    /// <summary>Offset subtracted from DepartAbs/ArriveAbs for display.</summary>
    public double DisplayOffset { get; init; }
    /// <summary>
    /// DisplayOffset is subtracted before converting, so the shown time moves without changing the
    /// stored absolute minutes. The format gives the abbreviated weekday and 24-hour time, such as
    /// "Mon 14:05".
    /// </summary>
    public string DepartUtc => SimClock.FromMinutes(DepartAbs - DisplayOffset).ToString("ddd HH:mm");
    public string ArriveUtc => SimClock.FromMinutes(ArriveAbs - DisplayOffset).ToString("ddd HH:mm");
    /// <summary>
    /// Derived from the absolute times, so it does not depend on DisplayOffset. For example, 600 to
    /// 690 gives 90.
    /// </summary>
    public double BlockMinutes => ArriveAbs - DepartAbs;

    private FlightState _state = FlightState.Waiting;
    public FlightState State
    {
        get => _state;
        // IsActive is notified only when State actually changed, because Set returns false for an
        // equal value.
        set { if (Set(ref _state, value)) OnChanged(nameof(IsActive)); }
    }

    private string _note = "";
    public string Note { get => _note; set => Set(ref _note, value); }

    private double? _distanceNm;
    /// <summary>Distance in nautical miles.</summary>
    public double? DistanceNm { get => _distanceNm; set => Set(ref _distanceNm, value); }

    private string _atcCallsign = "";
    /// <summary>ATC callsign; empty until known.</summary>
    public string AtcCallsign { get => _atcCallsign; set => Set(ref _atcCallsign, value); }

    private double? _altitudeFt;
    /// <summary>Last sampled altitude in feet.</summary>
    public double? AltitudeFt { get => _altitudeFt; set => Set(ref _altitudeFt, value); }

    /// <summary>SimConnect AI object id once created (null until then).</summary>
    public uint? ObjectId { get; set; }

    /// <summary>Outstanding creation request id.</summary>
    public uint? PendingRequest { get; set; }

    /// <summary>Wall time the pending request was issued.</summary>
    public DateTime PendingSinceWall { get; set; }

    /// <summary>Whether this instance was created enroute.</summary>
    public bool SpawnedEnroute { get; set; }

    /// <summary>Whether the flight plan was already given.</summary>
    public bool PlanGiven { get; set; }

    /// <summary>Whether the object was seen airborne.</summary>
    public bool SeenAirborne { get; set; }

    /// <summary>True for helicopter aircraft.</summary>
    public bool IsHelicopter { get; set; }

    /// <summary>Set when the leg has no parking to use.</summary>
    public bool NoParking { get; set; }

    /// <summary>Set once a helicopter was restarted in the air.</summary>
    public bool HeliRestartedInAir { get; set; }

    /// <summary>Waypoint course flown by a helicopter leg.</summary>
    public List<AiWaypoint>? HeliRoute { get; set; }

    /// <summary>Wall time a helicopter began hovering before departure; null when not holding.</summary>
    public DateTime? HoverSinceWall { get; set; }

    /// <summary>Set once the hovering helicopter was nudged.</summary>
    public bool HoverNudged { get; set; }

    /// <summary>Wall time the helicopter was seen over its destination.</summary>
    public DateTime? OverDestWall { get; set; }

    /// <summary>Set once the instance has turned around.</summary>
    public bool TurnedAround { get; set; }

    public DateTime? PlanGivenWall { get; set; }

    public DateTime? LandedWall { get; set; }

    public GeoPoint Position { get; set; }

    public double GroundSpeedKts { get; set; }

    /// <summary>Highest route position confirmed reached by a helicopter (-1 until one is).</summary>
    public int HeliReached { get; set; } = -1;

    public int ResumeIndex { get; set; } = 1;

    /// <summary>
    /// Defaults to true, so an instance reads as on the ground before any sample sets it.
    /// </summary>
    public bool OnGround { get; set; } = true;

    /// <summary>Wall time the object was last seen still on the ground.</summary>
    public DateTime? StillSinceWall { get; set; }

    /// <summary>True while the sampled object reports its engines running.</summary>
    public bool EnginesRunning { get; set; }

    /// <summary>True if <see cref="EnginesRunning"/> was true at least once.</summary>
    public bool SeenEnginesRunning { get; set; }

    /// <summary>Wall time the object was seen at its arrival gate.</summary>
    public DateTime? AtGateWall { get; set; }

    /// <summary>Times the object was removed from the sim.</summary>
    public int SimRemovals { get; set; }

    /// <summary>Failed attempts to create this object.</summary>
    public int FailedSpawns { get; set; }

    /// <summary>Wall time before which creation is not retried.</summary>
    public DateTime? RetryAfterWall { get; set; }

    /// <summary>True while the instance has a simulator object to manage.</summary>
    public bool IsActive => State is >= FlightState.Spawning and <= FlightState.Landed;

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnChanged(string name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
    /// <summary>
    /// Shared setter for the observable properties. CallerMemberName supplies the calling
    /// property's name, so each setter raises its own name without passing it. It returns whether
    /// the value changed, which lets callers chain extra notifications.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Default equality treats two nulls as equal and compares strings by value, so assigning
        // the same note or an unchanged null distance raises nothing.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnChanged(name!);
        return true;
    }
}
