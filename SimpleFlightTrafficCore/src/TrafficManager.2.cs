/*
 * Expands each aircraft's repeating schedule into timed flight instances and drives each one
 * through spawn, gate, departure, flight and landing using the simulator bridge. Update is the
 * tick: it turns sim time into schedule minutes by adding OffsetMinutes, reacts to clock jumps,
 * then calls Generate to add instances inside a time horizon, Step to advance each instance's
 * state and Prune to drop old ones. Simulator callbacks feed results back by matching a pending
 * request id or an object id against Instances. Instances and _byKey are kept in step: Load,
 * Unload, SetOffset and a clock rewind clear both together. Roll decides per cycle, reproducibly,
 * whether an aircraft flies.
 */
using System.Collections.ObjectModel;

namespace SimpleFlightTraffic.Core;

/// <summary>
/// The usual path is Waiting, Spawning, Parked, Departing, Airborne, Landed, Done; an enroute spawn
/// goes from Spawning straight to Airborne. Skipped, Missed and Failed are only left through
/// ForceSpawn.
/// </summary>
public enum FlightState
{
    Waiting,
    Skipped,
    Spawning,
    Parked,
    Departing,
    Airborne,
    Landed,
    Done,
    Missed,
    Failed,
}

/// <summary>Simulator operations the manager relies on. Core stays testable without MSFS.</summary>
public interface ISimBridge
{
    /// <summary>
    /// Both create calls return a request id, not an object id: it is stored as PendingRequest and
    /// matched later in OnObjectCreated or OnRequestFailed.
    /// </summary>
    uint CreateParked(string title, string tailNumber, string airportIcao);
    /// <summary>
    /// planPosition receives the "along" value that Geo.Along returns for the fraction of the route
    /// already flown.
    /// </summary>
    uint CreateEnroute(string title, string tailNumber, int flightNumber, string planPathNoExt, double planPosition);
    void SetFlightPlan(uint objectId, string planPathNoExt);
    void Remove(uint objectId);
    void Track(uint objectId);
    void Untrack(uint objectId);
}

public sealed class TrafficManager
{
    private readonly ISimBridge _sim;
    private readonly Func<DateTime> _wall;
    private readonly Action<string> _log;
    /// <summary>
    /// Keyed "scheduleIndex:legIndex:cycle". Generate uses it to avoid creating a flight twice, and
    /// FinishArrival uses it to find the aircraft's next leg.
    /// </summary>
    private readonly Dictionary<string, FlightInstance> _byKey = new();

    private TrafficPackage? _pkg;
    /// <summary>
    /// The last schedule minute seen by Update. It is null after a load, an offset change or a lost
    /// sim, which suppresses jump detection on the next tick and makes ForceSpawn refuse.
    /// </summary>
    private double? _lastNow;

    public ObservableCollection<FlightInstance> Instances { get; } = new();

    public bool SpawningEnabled { get; set; } = true;
    public TrafficOptions Options { get; }
    public TrafficPackage? Package => _pkg;
    public double? NowMinutes => _lastNow;
    public int ActiveCount => Instances.Count(i => i.IsActive);

    public TrafficManager(ISimBridge sim, TrafficOptions options, Action<string>? log = null, Func<DateTime>? wallClock = null)
    {
        _sim = sim;
        Options = options;
        _log = log ?? (_ => { });
        _wall = wallClock ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// Live aircraft are removed before the lists are cleared, so no sim object is left without an
    /// instance to remove it.
    /// </summary>
    public void Load(TrafficPackage pkg)
    {
        RemoveAllTraffic("New schedule loaded");
        Instances.Clear();
        _byKey.Clear();
        _pkg = pkg;
        OffsetMinutes = 0;
        _lastNow = null;
        _log($"Loaded {pkg.Name}: {pkg.Schedules.Count} aircraft, {pkg.Schedules.Sum(s => s.Legs.Count)} legs.");
    }

    public void Unload()
    {
        RemoveAllTraffic("Schedule closed");
        Instances.Clear();
        _byKey.Clear();
        _pkg = null;
    }

    /// <summary>
    /// Only instances holding an object are counted. Clearing PendingRequest means a creation that
    /// arrives later matches nothing, and OnObjectCreated removes that object.
    /// </summary>
    public void RemoveAllTraffic(string reason)
    {
        int n = 0;
        foreach (var fi in Instances)
        {
            if (fi.IsActive)
            {
                if (fi.ObjectId.HasValue) n++;
                Despawn(fi);
                fi.PendingRequest = null;
                fi.State = FlightState.Done;
                fi.Note = reason;
            }
        }
        if (n > 0) _log($"Removed {n} aircraft ({reason.ToLowerInvariant()}).");
    }

    /// <summary>
    /// Unlike RemoveAllTraffic, nothing is sent to the sim, because the objects are gone with the
    /// connection. Active flights return to Waiting so they respawn after reconnecting.
    /// </summary>
    public void SimLost(string reason)
    {
        foreach (var fi in Instances)
        {
            if (!fi.IsActive) continue;
            fi.ObjectId = null;
            fi.PendingRequest = null;
            fi.PlanGiven = false;
            fi.SeenAirborne = false;
            fi.LandedWall = null;
            fi.AltitudeFt = null;
            fi.State = FlightState.Waiting;
            fi.Note = reason;
        }
        _lastNow = null;
    }

    /// <summary>
    /// Added to sim minutes to get schedule minutes in Update; T subtracts it again for display.
    /// </summary>
    public double OffsetMinutes { get; private set; }

    // Times are shown in the simulator's clock (schedule time minus the "start now" offset).
    private string T(double scheduleMinutes) => SimClock.FromMinutes(scheduleMinutes - OffsetMinutes).ToString("HH:mm");

    /// <summary>
    /// Every instance is rebuilt because DepartAbs, ArriveAbs and DisplayOffset were fixed in the
    /// old time frame when the instance was created.
    /// </summary>
    public void SetOffset(double minutes, string reason)
    {
        RemoveAllTraffic(reason);
        Instances.Clear();
        _byKey.Clear();
        OffsetMinutes = minutes;
        _lastNow = null;
    }

    /// <summary>
    /// Shift the whole schedule so the soonest departure in range of you (or the soonest
    /// overall if none is) leaves in a few minutes. The relative timing of every aircraft is kept.
    /// </summary>
    public string? StartNow(DateTime simUtc, GeoPoint user, double inMinutes = 3)
    {
        if (_pkg == null) return null;
        // Uses raw sim minutes without the current offset, because the offset is about to be
        // replaced.
        double now = SimClock.ToMinutes(simUtc);
        Schedule? best = null;
        Leg? bestLeg = null;
        double bestWhen = 0;
        bool bestInRange = false;
        foreach (var s in _pkg.Schedules)
        {
            int p = s.PeriodMinutes;
            // This is the cycle containing now. For example, now=600 with p=1440 gives cur=0.
            long cur = (long)Math.Floor(now / p);
            // The number of cycles that covers about eight days, clamped to 1..400. With p=1440 it
            // is 8, with p=60 it is 192, and with p=10 it would be 1152 but is capped at 400.
            long ahead = Math.Clamp((long)Math.Ceiling(8 * 1440.0 / p), 1, 400);
            for (long c = cur; c <= cur + ahead; c++)
            {
                if (!Roll(s, c)) continue;                                    // not flying this cycle
                bool any = false;
                foreach (var l in s.Legs)
                {
                    // For example, c=1, p=1440 and DepartCycleMinute=480 give t=1920.
                    double t = c * (double)p + l.DepartCycleMinute;
                    if (t < now) continue;
                    any = true;
                    var port = _pkg.Airports[l.From];
                    bool near = Geo.DistanceNm(user, new GeoPoint(port.Lat, port.Lon)) <= Options.RangeNm;
                    // Prefer an aircraft that will be in range; otherwise take the soonest one.
                    bool better = best == null || (near && !bestInRange) || (near == bestInRange && t < bestWhen);
                    if (better) { best = s; bestLeg = l; bestWhen = t; bestInRange = near; }
                }
                // Later cycles can only depart later, so the first cycle with a future departure
                // is enough.
                if (any) break;   // next available departure for this aircraft found
            }
        }
        if (best == null || bestLeg == null) return null;
        // For example, bestWhen=1920, now=600 and inMinutes=3 give an offset of 1317. Update then
        // sees schedule time 600+1317=1917, so that leg departs in 3 minutes.
        SetOffset(bestWhen - (now + inMinutes), "Schedule restarted");
        string label = $"{best.Registration} {bestLeg.FlightNumber} from {bestLeg.From}";
        _log($"Start now: {label} leaves in {inMinutes:0} minutes. The rest of the schedule follows from there." +
             (bestInRange ? "" : $" Note: {bestLeg.From} is out of range, so it won't appear until you are closer."));
        return label;
    }

    // -------------------------------------------------------------------------------------
    // Main tick (called roughly once a second with the simulator's clock)
    // -------------------------------------------------------------------------------------

    public void Update(DateTime simUtc, GeoPoint user)
    {
        if (_pkg == null) return;
        double now = SimClock.ToMinutes(simUtc) + OffsetMinutes;

        if (_lastNow is double last)
        {
            // A rewind of more than 5 minutes discards every instance. Generate then rebuilds them
            // for the new time in this same tick.
            if (now < last - 5)
            {
                _log($"Sim time moved back to {simUtc:ddd HH:mm} UTC. Restarting the schedule.");
                RemoveAllTraffic("Sim time changed");
                Instances.Clear();
                _byKey.Clear();
            }
            else if (now > last + 30)
            {
                _log($"Sim time jumped ahead to {simUtc:ddd HH:mm} UTC.");
            }
        }
        _lastNow = now;

        Generate(now);
        // Iterates a snapshot of Instances rather than the collection itself.
        foreach (var fi in Instances.ToList())
            Step(fi, now, user);
        Prune(now);
    }

    private void Generate(double now)
    {
        // For example, LeadMinutes 30, TurnaroundReuseMinutes 45 and ListAheadHours 2 give
        // max(105, 120), a horizon 120 minutes ahead.
        double horizon = now + Math.Max(Math.Max(Options.LeadMinutes, Options.TurnaroundReuseMinutes) + 60,
                                       Options.ListAheadHours * 60);
        foreach (var s in _pkg!.Schedules)
        {
            int p = s.PeriodMinutes;
            int lastArr = s.Legs.Max(l => l.ArriveCycleMinute);
            // Starts far enough back to catch earlier cycles whose legs are still in the air,
            // since arrival minutes can exceed the period. For example, now=100, lastArr=1500 and
            // p=1440 give cMin=-1; that cycle's last leg arrives at 60, which is before now, so it
            // is skipped.
            long cMin = (long)Math.Floor((now - lastArr) / p);
            long cMax = (long)Math.Floor(horizon / p);
            for (long c = cMin; c <= cMax; c++)
            {
                bool flying = Roll(s, c);
                foreach (var leg in s.Legs)
                {
                    double dep = c * (double)p + leg.DepartCycleMinute;
                    double arr = c * (double)p + leg.ArriveCycleMinute;
                    if (arr <= now) continue;   // already over
                    if (dep > horizon) continue;
                    string k = $"{s.Index}:{leg.Index}:{c}";
                    if (_byKey.ContainsKey(k)) continue;
                    var fi = new FlightInstance
                    {
                        Schedule = s, Leg = leg, Cycle = c,
                        DepartAbs = dep, ArriveAbs = arr, DisplayOffset = OffsetMinutes,
                    };
                    // Non-flying legs are still listed, as Skipped, so the user can see that this
                    // cycle is off.
                    if (!flying)
                    {
                        fi.State = FlightState.Skipped;
                        fi.Note = $"Not flying this time ({s.Percent}% chance)";
                    }
                    _byKey[k] = fi;
                    InsertSorted(fi);
                }
            }
        }
    }

    /// <summary>
    /// A linear scan. Using &lt;= places a new flight after others with the same departure time, so
    /// flights that tie keep the order they were added in.
    /// </summary>
    private void InsertSorted(FlightInstance fi)
    {
        int idx = 0;
        while (idx < Instances.Count && Instances[idx].DepartAbs <= fi.DepartAbs) idx++;
        Instances.Insert(idx, fi);
    }

    /// <summary>Whether the aircraft flies on a given cycle. Deterministic so a restart gives the same schedule.</summary>
    public static bool Roll(Schedule s, long cycle)
    {
        if (s.Percent >= 100) return true;
        if (s.Percent <= 0) return false;
        uint h = 2166136261;
        string key = $"{s.Registration}|{s.Index}|{cycle}";
        foreach (char ch in key) { h ^= ch; h *= 16777619; }
        h ^= h >> 13; h *= 0x5bd1e995; h ^= h >> 15;
        return h % 100 < s.Percent;
    }

    private void Step(FlightInstance fi, double now, GeoPoint user)
    {
        var depAp = _pkg!.Airports[fi.Leg.From];
        var depPos = new GeoPoint(depAp.Lat, depAp.Lon);

        // Overruns: far past the expected arrival and still not down. Will stop being chased.
        if (fi.IsActive && fi.State != FlightState.Spawning && now > fi.ArriveAbs + Options.OverrunMinutes)
        {
            Despawn(fi);
            fi.State = FlightState.Done;
            fi.Note = "Removed: well past its arrival time";
            return;
        }

        switch (fi.State)
        {
            case FlightState.Waiting:
                fi.DistanceNm = Geo.DistanceNm(user, depPos);
                // The flight was never spawned before its arrival time, so it is marked Missed.
                if (now >= fi.ArriveAbs) { fi.State = FlightState.Missed; break; }
                if (!SpawningEnabled) { fi.Note = "Paused"; break; }
                // The delay set after a failed creation or a sim removal is measured in wall time.
                if (fi.RetryAfterWall is DateTime r && _wall() < r) break;
                // A flight only appears LeadMinutes before its departure.
                if (now < fi.DepartAbs - Options.LeadMinutes)
                {
                    fi.Note = $"Appears at {depAp.Icao} {T(fi.DepartAbs - Options.LeadMinutes)}";
                    break;
                }
                TrySpawn(fi, now, user, force: false);
                break;

            case FlightState.Spawning:
                // The timeout uses the wall clock, so it does not depend on sim rate. With
                // PendingRequest cleared, a creation that arrives late is removed by
                // OnObjectCreated.
                if ((_wall() - fi.PendingSinceWall).TotalSeconds > Options.CreateTimeoutSeconds)
                {
                    fi.PendingRequest = null;
                    fi.FailedSpawns++;
                    if (fi.FailedSpawns < 3)
                    {
                        fi.State = FlightState.Waiting;
                        fi.RetryAfterWall = _wall().AddMinutes(1);
                        fi.Note = $"The sim didn't create it (try {fi.FailedSpawns} of 3). Retrying in a minute.";
                        _log($"{fi.Registration} {fi.Flight}: the sim didn't create \"{fi.Title}\". Retrying in a minute.");
                    }
                    else
                    {
                        fi.State = FlightState.Failed;
                        fi.Note = $"The sim didn't create \"{fi.Title}\" after 3 tries. Check the title matches an installed aircraft that can fly as AI.";
                        _log($"{fi.Registration} {fi.Flight}: spawn failed 3 times for \"{fi.Title}\".");
                    }
                }
                break;

            case FlightState.Parked:
                fi.DistanceNm = Geo.DistanceNm(user, depPos);
                if (now >= fi.DepartAbs)
                {
                    // Parked always has an object here, set either by OnObjectCreated or by a
                    // turnaround in FinishArrival.
                    _sim.SetFlightPlan(fi.ObjectId!.Value, fi.Leg.PlanPathNoExt);
                    fi.PlanGiven = true;
                    fi.State = FlightState.Departing;
                    fi.Note = "Flight plan handed over";
                    _log($"{fi.Registration} {fi.Flight}: departing {fi.Leg.From} for {fi.Leg.To}.");
                }
                else if (fi.DistanceNm > Options.RangeNm + 15)
                {
                    Despawn(fi);
                    fi.State = FlightState.Waiting;
                    fi.Note = "Removed: you moved out of range";
                }
                else
                {
                    fi.Note = $"At the gate, departs {T(fi.DepartAbs)}";
                }
                break;

            case FlightState.Departing:
                UpdateDistance(fi, user);
                // The 45 is schedule minutes after the planned departure; the instance keeps its
                // state and only its note changes.
                if (!fi.SeenAirborne && now > fi.DepartAbs + 45)
                    fi.Note = "Still on the ground 45 min after departure time";
                break;

            case FlightState.Airborne:
                UpdateDistance(fi, user);
                break;

            case FlightState.Landed:
                UpdateDistance(fi, user);
                // The time is 0 when no touchdown time is recorded.
                double settled = fi.LandedWall is DateTime lw ? (_wall() - lw).TotalSeconds : 0;
                // && binds tighter than ||. The flight finishes if it has stopped and it is more
                // than 30 s after touchdown, or once LandedLingerSeconds has passed.
                if (fi.GroundSpeedKts < 1 && settled > 30 || settled > Options.LandedLingerSeconds)
                    FinishArrival(fi, now);
                break;
        }
    }

    private void UpdateDistance(FlightInstance fi, GeoPoint user)
    {
        if (fi.Position != null) fi.DistanceNm = Geo.DistanceNm(user, fi.Position);
    }

    // -------------------------------------------------------------------------------------
    // Spawning
    // -------------------------------------------------------------------------------------

    private bool TrySpawn(FlightInstance fi, double now, GeoPoint user, bool force)
    {
        // force skips both the active cap and the range checks.
        if (!force && ActiveCount >= Options.MaxActive)
        {
            fi.Note = $"Waiting: {Options.MaxActive} aircraft limit reached";
            return false;
        }
        var depAp = _pkg!.Airports[fi.Leg.From];
        double minutesIn = now - fi.DepartAbs;
        // A flight less than 2 minutes past departure is created at the gate; later ones are
        // created along the route.
        if (minutesIn < 2)
        {
            double d = Geo.DistanceNm(user, new GeoPoint(depAp.Lat, depAp.Lon));
            fi.DistanceNm = d;
            if (!force && d > Options.RangeNm) { fi.Note = $"Out of range ({d:0} nm)"; return false; }
            fi.PendingRequest = _sim.CreateParked(fi.Title, fi.Registration, depAp.Icao);
            fi.SpawnedEnroute = false;
        }
        else
        {
            // Max(1, …) avoids a division by zero. For example, BlockMinutes 120 and minutesIn 60
            // give frac 0.5; past 114 minutes, frac is above 0.95 and the flight is not spawned.
            double frac = minutesIn / Math.Max(1, fi.BlockMinutes);
            if (frac > 0.95) { fi.Note = "Almost at its destination; not spawned"; return false; }
            var (pos, along) = Geo.Along(fi.Leg.Route, frac);
            double d = Geo.DistanceNm(user, pos);
            fi.DistanceNm = d;
            if (!force && d > Options.RangeNm) { fi.Note = $"Out of range ({d:0} nm)"; return false; }
            fi.PendingRequest = _sim.CreateEnroute(fi.Title, fi.Registration, fi.Leg.FlightNumberInt,
                                                   fi.Leg.PlanPathNoExt, along);
            fi.SpawnedEnroute = true;
            // The position is an estimate from the route until OnObjectState reports the real one.
            fi.Position = pos;
        }
        fi.PendingSinceWall = _wall();
        fi.State = FlightState.Spawning;
        fi.Note = fi.SpawnedEnroute ? "Spawning in flight…" : $"Spawning at {depAp.Icao}…";
        return true;
    }

    /// <summary>Spawn one flight right now, even outside the range rule. For testing.</summary>
    public bool ForceSpawn(FlightInstance fi)
    {
        if (_pkg == null) return false;
        if (_lastNow is not double now) return false;
        if (fi.State is not (FlightState.Waiting or FlightState.Skipped or FlightState.Missed or FlightState.Failed)) return false;
        // This stops a late forced flight from counting as landed. For example, block 100,
        // ArriveAbs 1000 and now 1200 give depNow=min(1200, 990)=990. With DepartAbs 900 that
        // makes frac 0.9, which spawns enroute.
        double depNow = Math.Min(now, fi.ArriveAbs - Math.Max(1, fi.BlockMinutes * 0.1));
        fi.State = FlightState.Waiting;
        // The user point is only used for distance, which force ignores.
        return TrySpawn(fi, depNow, new GeoPoint(0, 0), force: true);
    }

    // -------------------------------------------------------------------------------------
    // Arrivals
    // -------------------------------------------------------------------------------------

    private void FinishArrival(FlightInstance fi, double now)
    {
        var s = fi.Schedule;
        // The leg index wraps, and the cycle advances after the last leg. For example, with 3
        // legs, leg 2 is followed by leg 0 of cycle+1.
        int nextIdx = (fi.Leg.Index + 1) % s.Legs.Count;
        long nextCycle = nextIdx == 0 ? fi.Cycle + 1 : fi.Cycle;
        _byKey.TryGetValue($"{s.Index}:{nextIdx}:{nextCycle}", out var nextLeg);

        // Fast turnaround: if a flight starts soon from where we landed, hand the same aircraft over.
        if (nextLeg != null && nextLeg.State == FlightState.Waiting
            && nextLeg.Leg.From == fi.Leg.To
            && nextLeg.DepartAbs - now <= Options.TurnaroundReuseMinutes
            && nextLeg.DepartAbs > now - 2)
        {
            // The object moves to the next leg without Remove or Untrack, so it stays tracked;
            // clearing fi.ObjectId stops OnObjectState from matching the finished leg.
            nextLeg.ObjectId = fi.ObjectId;
            nextLeg.OnGround = true; nextLeg.GroundSpeedKts = 0;
            nextLeg.Position = fi.Position;
            nextLeg.State = FlightState.Parked;
            nextLeg.Note = "Turned around from flight " + fi.Flight;
            fi.ObjectId = null;
            fi.State = FlightState.Done;
            fi.Note = "Landed; staying for flight " + nextLeg.Flight;
            _log($"{fi.Registration}: landed at {fi.Leg.To}, staying for flight {nextLeg.Flight}.");
            return;
        }

        Despawn(fi);
        fi.State = FlightState.Done;
        fi.Note = "Landed at " + fi.Leg.To;
        _log($"{fi.Registration} {fi.Flight}: landed at {fi.Leg.To}, removed.");
    }

    /// <summary>
    /// Untrack comes before Remove. The per-flight flags are reset so a later respawn starts clean;
    /// setting State is left to the caller.
    /// </summary>
    private void Despawn(FlightInstance fi)
    {
        if (fi.ObjectId is uint o)
        {
            fi.ObjectId = null;
            _sim.Untrack(o);
            _sim.Remove(o);
        }
        fi.PlanGiven = false;
        fi.SeenAirborne = false;
        fi.LandedWall = null;
        fi.AltitudeFt = null;
    }

    /// <summary>
    /// Walks backwards so RemoveAt does not shift indexes still to be visited. Inactive flights
    /// stay listed until 60 minutes past their overrun window.
    /// </summary>
    private void Prune(double now)
    {
        for (int i = Instances.Count - 1; i >= 0; i--)
        {
            var fi = Instances[i];
            if (!fi.IsActive && fi.ArriveAbs + Options.OverrunMinutes + 60 < now)
            {
                Instances.RemoveAt(i);
                _byKey.Remove(fi.Key);
            }
        }
    }

    // -------------------------------------------------------------------------------------
    // Simulator callbacks
    // -------------------------------------------------------------------------------------

    public void OnObjectCreated(uint requestId, uint objectId)
    {
        var fi = Instances.FirstOrDefault(i => i.PendingRequest == requestId);
        // An unknown or stale request still produced an object, which is removed so it is not left
        // in the sim untracked.
        if (fi == null || fi.State != FlightState.Spawning)
        {
            _sim.Remove(objectId);
            return;
        }
        fi.PendingRequest = null;
        fi.ObjectId = objectId;
        _sim.Track(objectId);
        if (fi.SpawnedEnroute)
        {
            // An enroute creation already carries its plan, so the flight counts as airborne with
            // its plan given.
            fi.State = FlightState.Airborne; fi.SeenAirborne = true; fi.PlanGiven = true; fi.OnGround = false;
            fi.Note = "In flight to " + fi.Leg.To;
        }
        else
        {
            fi.State = FlightState.Parked; fi.OnGround = true;
            fi.Note = "At the gate, departs " + T(fi.DepartAbs);
        }
        _log($"{fi.Registration} {fi.Flight}: created (object {objectId}).");
    }

    public void OnObjectRemoved(uint objectId)
    {
        var fi = Instances.FirstOrDefault(i => i.ObjectId == objectId);
        if (fi == null) return;
        fi.ObjectId = null;
        // A finished instance only loses its id. An active one is retried up to two times, and the
        // third removal gives up.
        if (!fi.IsActive) return;
        fi.SimRemovals++;
        fi.PendingRequest = null;
        fi.PlanGiven = false; fi.SeenAirborne = false; fi.LandedWall = null; fi.AltitudeFt = null;
        if (fi.SimRemovals >= 3)
        {
            fi.State = FlightState.Failed;
            fi.Note = "The sim keeps removing this aircraft. Try a smaller Range, or a different aircraft title.";
            _log($"{fi.Registration} {fi.Flight}: removed by the sim 3 times; giving up on this flight.");
            return;
        }
        // After the 2-minute wall delay, Waiting applies the range check again before any respawn.
        fi.RetryAfterWall = _wall().AddMinutes(2);
        fi.State = FlightState.Waiting;
        fi.Note = "Removed by the sim (usually: too far from you). It comes back when you're in range.";
        _log($"{fi.Registration} {fi.Flight}: removed by the sim, probably out of its range. Will respawn when you're closer.");
    }

    public void OnObjectState(uint objectId, double lat, double lon, double altFt, bool onGround, double groundSpeedKts)
    {
        var fi = Instances.FirstOrDefault(i => i.ObjectId == objectId);
        if (fi == null) return;
        fi.Position = new GeoPoint(lat, lon);
        fi.AltitudeFt = altFt;
        fi.OnGround = onGround;
        fi.GroundSpeedKts = groundSpeedKts;

        // Landed requires SeenAirborne, so an aircraft reporting on-ground before takeoff is never
        // treated as arrived.
        if (fi.State == FlightState.Departing && !onGround)
        {
            fi.SeenAirborne = true;
            fi.State = FlightState.Airborne;
            fi.Note = "In flight to " + fi.Leg.To;
            _log($"{fi.Registration} {fi.Flight}: took off from {fi.Leg.From}.");
        }
        else if (fi.State == FlightState.Airborne && onGround && fi.SeenAirborne)
        {
            fi.State = FlightState.Landed;
            fi.LandedWall = _wall();
            fi.Note = "Landed at " + fi.Leg.To;
            _log($"{fi.Registration} {fi.Flight}: touched down at {fi.Leg.To}.");
        }
    }

    public void OnRequestFailed(uint requestId, string reason)
    {
        var fi = Instances.FirstOrDefault(i => i.PendingRequest == requestId);
        if (fi == null) return;
        fi.PendingRequest = null;
        // A failed request goes straight to Failed without the retries that a timeout gets.
        fi.State = FlightState.Failed;
        fi.Note = reason;
    }
}
