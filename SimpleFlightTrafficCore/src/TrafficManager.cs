/*
 * Turns each repeating schedule into dated flight instances, one per schedule, leg and cycle.
 * Every Update tick then walks those instances through a state machine. The sim bridge's callbacks
 * (created, rejected, state, removed, ATC, request failed) move instances between states in
 * between ticks. Schedule time is sim-clock minutes plus OffsetMinutes, while timeouts, retries,
 * hovering and gate dwell run on the separate wall clock. Instances and _byKey must always hold
 * the same set, so every removal path clears both. A created aircraft is found again by
 * PendingRequest until it exists and by ObjectId afterwards, and a landed aircraft can be handed
 * to its next leg instead of being removed.
 */
using System.Collections.ObjectModel;
using System.Globalization;

namespace SimpleFlightTraffic.Core;

/// <summary>
/// Decides which flight instances should exist in the sim right now and asks the
/// sim bridge to create or remove AI traffic to match.
///
/// The flow per instance is:
///   Waiting  -> (lead time reached, in range)  -> Spawning
///            (create request out)               -> Parked / Departing
///            (at departure time)                -> Departing -> Airborne -> Landed -> Done
///
/// Aeroplanes get an ATC identity and a flight plan; helicopters fly by waypoints.
/// Stale instances (arrival long past) are removed.
/// </summary>
public sealed class TrafficManager
{
    public TrafficOptions Options { get; }
    /// <summary>
    /// Kept in ascending DepartAbs order by InsertSorted, so readers of this collection see flights
    /// by departure.
    /// </summary>
    public ObservableCollection<FlightInstance> Instances { get; } = [];
    public TrafficPackage? Package => _pkg;
    /// <summary>
    /// Schedule-time minute of the last Update. It is null after Load, SetOffset or SimLost until
    /// the next tick, and ForceSpawn refuses to act while it is null.
    /// </summary>
    public double? NowMinutes => _lastNow;
    /// <summary>
    /// Compared against Options.MaxActive in TrySpawn to hold back new spawns. Because it is
    /// computed on each read, it reflects state changes made earlier in the same tick.
    /// </summary>
    public int ActiveCount => Instances.Count(i => i.IsActive);

    /// <summary>Titles with a problem to report, and whether it's serious enough to stop spawning those aircraft.</summary>
    public Dictionary<string, (string Message, bool Fatal)> TitleProblems { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Titles known to be helicopters. Those are flown by waypoints instead of an
    /// ATC flight plan.
    /// </summary>
    public HashSet<string> HelicopterTitles { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// When false, the manager stops creating new traffic but keeps updating the
    /// instances it already has.
    /// </summary>
    public bool SpawningEnabled { get; set; } = true;

    /// <summary>
    /// Minutes added to the sim clock to get schedule time (see <see cref="SetOffset"/>
    /// and <see cref="StartNow"/>).
    /// </summary>
    public double OffsetMinutes { get; private set; }

    /// <summary>
    /// Keyed "scheduleId:legIndex:cycle". Generate skips any key already here, which stops it from
    /// recreating an instance every tick, including skipped or cancelled ones. FindTurnaround looks
    /// up the next leg through it, and removals use fi.Key, so that key must produce the same text.
    /// </summary>
    private readonly Dictionary<string, FlightInstance> _byKey = [];

    /// <summary>Real UTC "now", for durations of sim operations (not sim time, which can run ahead).</summary>
    private readonly Func<DateTime> _wall;
    /// <summary>
    /// Create calls return a request id that comes back later through OnObjectCreated,
    /// OnCreateRejected or OnRequestFailed. That id is stored in PendingRequest until then.
    /// </summary>
    private readonly ISimBridge _sim;
    private readonly Action<string> _log;

    private TrafficPackage? _pkg;
    /// <summary>
    /// Previous tick's schedule minute. Update compares against it to detect the sim clock going
    /// back by more than 5 minutes or jumping ahead by more than 30.
    /// </summary>
    private double? _lastNow;

    /// <summary>
    /// The log defaults to a no-op and the wall clock to DateTime.UtcNow, so both can be replaced
    /// by the caller, for example with a fixed clock.
    /// </summary>
    public TrafficManager(ISimBridge sim, TrafficOptions options, Action<string>? log = null, Func<DateTime>? wallClock = null)
    {
        _sim = sim;
        Options = options;
        _log = log ?? (_ => { });
        _wall = wallClock ?? (() => DateTime.UtcNow);
    }

    public void Load(TrafficPackage pkg)
    {
        // Despawning has to come before the lists are cleared, otherwise spawned objects would
        // lose their instances and stay in the sim.
        RemoveAllTraffic("New schedule loaded");
        Instances.Clear();
        _byKey.Clear();
        _pkg = pkg;
        // Resets the offset and the last tick time together, so the first Update of the new
        // package neither inherits a shifted clock nor reports a jump.
        OffsetMinutes = 0;
        _lastNow = null;
        _log($"Loaded {pkg.Name}: {pkg.Schedules.Count} aircraft, {pkg.Schedules.Sum(s => s.Legs.Count)} legs.");
    }

    /// <summary>
    /// Swap in a new package without losing what's already flying. Aircraft that
    /// aren't in it are taken out of the sim rather than left as stranded extra
    /// aircraft; everything still in the new package keeps its current state. When
    /// nothing is loaded, this behaves exactly like <see cref="Load"/>.
    /// </summary>
    public void SetPackage(TrafficPackage pkg)
    {
        // Nothing loaded yet, so there is nothing to preserve.
        if (_pkg == null)
        {
            Load(pkg);
            return;
        }
        // Instances are kept by the Schedule's equality. Legs of kept schedules keep their state,
        // offset and _lastNow.
        var keep = new HashSet<Schedule>(pkg.Schedules);
        var removed = 0;
        // Iterates a copy, because items are removed from Instances inside the loop.
        foreach (var fi in Instances.Where(i => !keep.Contains(i.Schedule)).ToList())
        {
            // Counted before Despawn, which clears ObjectId. Instances that were only waiting on a
            // create request are removed without being counted.
            if (fi.ObjectId is not null) removed++;
            Despawn(fi);
            Instances.Remove(fi);
            _byKey.Remove(fi.Key);
        }
        _pkg = pkg;
        _log($"Flying {pkg.Name}: {pkg.Schedules.Count} aircraft, {pkg.Schedules.Sum(s => s.Legs.Count)} legs"
             + (removed > 0 ? $" ({removed} aircraft removed from the sim)." : "."));
    }

    public void Unload()
    {
        RemoveAllTraffic("Schedule closed");
        Instances.Clear();
        _byKey.Clear();
        _pkg = null;
    }

    /// <summary>
    /// Remove every spawned (active) aircraft from the sim but keep the schedule loaded.
    /// </summary>
    public void RemoveAllTraffic(string reason)
    {
        // Only instances holding an object are counted for the log. Instances still waiting on a
        // create request are also marked Done with PendingRequest cleared, so when their object
        // arrives OnObjectCreated finds no match and removes it.
        int removed = 0;
        foreach (var fi in Instances)
        {
            if (!fi.IsActive) continue;
            if (fi.ObjectId is not null) removed++;
            Despawn(fi);
            fi.PendingRequest = null;
            fi.State = FlightState.Done;
            fi.Note = reason;
        }
        if (removed > 0) _log($"Removed {removed} aircraft ({reason.ToLowerInvariant()}).");
    }

    /// <summary>
    /// The sim went away (client area closed, connection lost): anything we had
    /// thought spawned has no object to match any more, so the next connection
    /// starts each instance over instead of waiting on a notification that will
    /// never come.
    /// </summary>
    public void SimLost(string reason)
    {
        // Clears the same tracking fields Despawn does but never calls the bridge, since there is
        // no sim to remove objects from. Inactive instances keep their state.
        foreach (var fi in Instances)
        {
            if (fi.IsActive)
            {
                fi.ObjectId = null;
                fi.PendingRequest = null;
                fi.PlanGiven = false;
                fi.PlanGivenWall = null;
                fi.SeenAirborne = false;
                fi.LandedWall = null;
                fi.StillSinceWall = null;
                fi.AtGateWall = null;
                fi.SeenEnginesRunning = false;
                fi.AltitudeFt = null;
                // Back to Waiting, so the next tick after reconnecting spawns the flight again,
                // subject to range, limit and lead time.
                fi.State = FlightState.Waiting;
                fi.Note = reason;
            }
        }
        // Cleared so the first tick after reconnecting is not compared against a stale time and
        // misread as a clock jump.
        _lastNow = null;
    }

    /// <summary>Sim-clock time of day for a schedule-time minute.</summary>
    private string ClockText(double scheduleMinutes) =>
        SimClock.FromMinutes(scheduleMinutes - OffsetMinutes).ToString("HH:mm");

    /// <summary>
    /// Jump the whole schedule to a new offset: remove what's spawned and forget the
    /// planned instances, so the next tick regenerates around the new time.
    /// </summary>
    public void SetOffset(double minutes, string reason)
    {
        // Clearing both lists makes Generate rebuild every instance on the next tick with the new
        // DisplayOffset and new absolute times.
        RemoveAllTraffic(reason);
        Instances.Clear();
        _byKey.Clear();
        OffsetMinutes = minutes;
        _lastNow = null;
    }

    /// <summary>
    /// "Start now": find the soonest upcoming leg, preferring one whose departure
    /// airport is in range, and move the schedule clock so it departs in
    /// <paramref name="inMinutes"/> minutes. Returns a short description (for the
    /// status bar) or null if there is no such leg.
    /// </summary>
    /// <param name="simUtc">Sim-clock UTC "now"</param>
    /// <param name="user">User position</param>
    /// <param name="inMinutes">How far ahead the first leg is to start, in minutes</param>
    public string? StartNow(DateTime simUtc, GeoPoint user, double inMinutes = 3)
    {
        // The candidate search below uses the raw sim minute without the current offset, because
        // the offset is about to be replaced.
        if (_pkg == null) return null;
        var now = SimClock.ToMinutes(simUtc);

        Schedule? first = null;
        Leg? firstLeg = null;
        double firstDep = 0;
        bool firstInRange = false;
        foreach (var s in _pkg.Schedules)
        {
            var period = s.PeriodMinutes;
            // Index of the cycle containing now. For example, a period of 1440 and now = 3000
            // gives cycle 2.
            long cNow = (long)Math.Floor(now / period);
            // Look ahead about eight days' worth of cycles.
            long cyclesAhead = Math.Clamp((long)Math.Ceiling(11520d / period), 1L, 400L);
            for (var cycle = cNow; cycle <= cNow + cyclesAhead; cycle++)
            {
                // Cycles that the percentage draw leaves out are passed over, just as Generate
                // would skip them.
                if (!Roll(s, cycle)) continue;
                var anyFuture = false;
                foreach (var leg in s.Legs)
                {
                    double dep = (double)cycle * period + leg.DepartCycleMinute;
                    if (dep < now) continue;
                    anyFuture = true;
                    var origin = _pkg.Airports[leg.From];
                    var inRange = Geo.DistanceNm(user, new GeoPoint(origin.Lat, origin.Lon)) <= Options.RangeNm;
                    // A leg from an in-range airport beats any out-of-range leg. Between legs with
                    // equal range status, the earlier departure wins.
                    if (first is null || (inRange && !firstInRange) || (inRange == firstInRange && dep < firstDep))
                    {
                        first = s; firstLeg = leg; firstDep = dep; firstInRange = inRange;
                    }
                }
                // Only the first flying cycle that has a future leg counts for each schedule,
                // since later cycles can only depart later.
                if (anyFuture) break;
            }
        }
        if (first == null || firstLeg == null) return null;

        // Schedule minute equals sim minute plus offset, so this makes the chosen leg depart
        // inMinutes from now. For example, now = 600, firstDep = 900 and inMinutes = 3 give an
        // offset of 297, and sim minute 603 becomes schedule minute 900.
        SetOffset(firstDep - (now + inMinutes), "Schedule restarted");
        var desc = $"{first.Registration} {firstLeg.FlightNumber} from {firstLeg.From}";
        _log($"Start now: {desc} leaves in {inMinutes:0} minutes. The rest of the schedule follows from there."
            + (firstInRange ? "" : " Note: " + firstLeg.From + " is out of range, so it won't appear until you are closer."));
        return desc;
    }

    /// <param name="simUtc">Sim-clock UTC "now"</param>
    /// <param name="user">User position</param>
    public void Update(DateTime simUtc, GeoPoint user)
    {
        if (_pkg == null) return;

        // Every absolute time in an instance (DepartAbs, ArriveAbs) is in this offset schedule
        // time.
        double now = SimClock.ToMinutes(simUtc) + OffsetMinutes;

        // Sim clock moved backwards means a new schedule/time was loaded: start over.
        if (_lastNow is double prev && now < prev - 5)
        {
            _log($"Sim time moved back to {simUtc:ddd HH:mm} UTC. Restarting the schedule.");
            RemoveAllTraffic("Sim time changed");
            Instances.Clear();
            _byKey.Clear();
        }
        else if (_lastNow is double jumpPrev && now > jumpPrev + 30)
        {
            _log($"Sim time jumped ahead to {simUtc:ddd HH:mm} UTC.");
        }
        _lastNow = now;

        // Order per tick: create instances that are due, advance each one, then drop old finished
        // ones.
        Generate(now);

        foreach (var fi in Instances.ToList())
        {
            Step(fi, now, user);
        }

        Prune(now);
    }

    private void Generate(double now)
    {
        // Keep instances whose departure is in the near future or that are still under way.
        double horizon = now + Math.Max(Math.Max(Options.LeadMinutes, Options.TurnaroundReuseMinutes) + 60, Options.ListAheadHours * 60d);

        foreach (var s in _pkg!.Schedules)
        {
            var period = s.PeriodMinutes;
            int lastArrive = s.Legs.Max(l => l.ArriveCycleMinute);
            // Earliest cycle whose last arrival can still be after now. For example, period 1440,
            // now 2000 and lastArrive 1500 give floor(500 / 1440) = 0, and the horizon at 2150
            // makes the last cycle 1.
            long cFrom = (long)Math.Floor((now - lastArrive) / period);
            long cTo = (long)Math.Floor(horizon / period);
            for (long cycle = cFrom; cycle <= cTo; cycle++)
            {
                // Drawn once per cycle, so every leg of a cycle flies or is skipped together.
                bool flies = Roll(s, cycle);
                foreach (var leg in s.Legs)
                {
                    double dep = (double)cycle * period + leg.DepartCycleMinute;
                    double arr = (double)cycle * period + leg.ArriveCycleMinute;
                    if (arr <= now) continue;          // already arrived (or just now)
                    if (dep > horizon) continue;       // too far in the future
                    var key = $"{s.Id}:{leg.Index}:{cycle}";
                    if (_byKey.ContainsKey(key)) continue;
                    var fi = new FlightInstance { Schedule = s, Leg = leg, Cycle = cycle, DepartAbs = dep, ArriveAbs = arr, DisplayOffset = OffsetMinutes };
                    // Skipped instances are still stored, so they show in the list and their key
                    // stops them from being drawn again.
                    if (!flies)
                    {
                        fi.State = FlightState.Skipped;
                        fi.Note = $"Not flying this time ({s.Percent}% chance)";
                    }
                    _byKey[key] = fi;
                    InsertSorted(fi);
                }
            }
        }
    }

    /// <summary>
    /// Linear scan that inserts after any equal departure time, so flights with the same DepartAbs
    /// keep the order in which they were generated.
    /// </summary>
    private void InsertSorted(FlightInstance fi)
    {
        int idx = 0;
        while (idx < Instances.Count && Instances[idx].DepartAbs <= fi.DepartAbs) idx++;
        Instances.Insert(idx, fi);
    }

    /// <summary>Deterministic percentage draw, so it stays stable across list rebuilds.</summary>
    public static bool Roll(Schedule s, long cycle)
    {
        // Percent 100 or more always flies, and 0 or less never does, so no hash is needed.
        if (s.Percent >= 100) return true;
        if (s.Percent <= 0) return false;
        // Hashes the registration, schedule index and cycle character by character and then mixes
        // the high bits down. The same schedule and cycle therefore always give the same answer,
        // across rebuilds and restarts. Unsigned arithmetic wraps on overflow.
        uint h = 2166136261;
        var text = $"{s.Registration}|{s.Index}|{cycle}";
        foreach (char c in text) { h = (h ^ c) * 16777619; }
        h ^= h >> 13;
        h *= 1540483477;
        h ^= h >> 15;
        // Flies when the hash lands in the lowest Percent of 100 buckets. For example, Percent 30
        // flies when h % 100 is 0 through 29.
        return (h % 100) < (uint)s.Percent;
    }

    private void Step(FlightInstance fi, double now, GeoPoint user)
    {
        var origin = _pkg!.Airports[fi.Leg.From];
        var originPos = new GeoPoint(origin.Lat, origin.Lon);

        // Removes active aircraft once they are OverrunMinutes past arrival. Spawning is left out
        // because it has its own create timeout.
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
            {
                fi.DistanceNm = Geo.DistanceNm(user, originPos);
                // The arrival time passed before the flight ever spawned, so it is given up rather
                // than spawned.
                if (now >= fi.ArriveAbs)
                {
                    fi.State = FlightState.Missed;
                    return;
                }
                if (!SpawningEnabled)
                {
                    fi.Note = "Paused";
                    return;
                }
                // Fatal title problems fail the flight. A non-fatal problem's message is only put
                // in front of the waiting note below; when no entry exists, Message is null and no
                // prefix is added.
                if (TitleProblems.TryGetValue(fi.Title, out var problem) && problem.Fatal)
                {
                    fi.State = FlightState.Failed;
                    fi.Note = "⚠ " + problem.Message;
                    return;
                }
                fi.IsHelicopter = HelicopterTitles.Contains(fi.Title);
                // Wall-clock back-off set after a rejection, removal or failed create.
                if (fi.RetryAfterWall is DateTime retryAfter && _wall() < retryAfter) return;
                // Spawning starts LeadMinutes before departure. For example, departure at minute
                // 600 with a 30-minute lead becomes eligible at 570.
                if (now < fi.DepartAbs - Options.LeadMinutes)
                {
                    fi.Note = (problem.Message != null ? "⚠ " + problem.Message + " · " : "")
                              + "Appears at " + origin.Icao + " " + ClockText(fi.DepartAbs - Options.LeadMinutes);
                    return;
                }
                TrySpawn(fi, now, user, false);
                return;
            }
            case FlightState.Spawning:
                // Measured on the wall clock, so a sim clock running fast does not shorten the
                // time allowed for a create request.
                if ((_wall() - fi.PendingSinceWall).TotalSeconds > Options.CreateTimeoutSeconds)
                    SpawnFailed(fi);
                return;
            case FlightState.Parked:
            {
                fi.DistanceNm = Geo.DistanceNm(user, originPos);
                if (now >= fi.DepartAbs)
                {
                    // Helicopters get running engines and waypoints from route index 1, with the
                    // pad climb-out included. Aeroplanes get their ATC identity and then the
                    // flight plan file.
                    if (fi.IsHelicopter)
                    {
                        _sim.StartEngines(fi.ObjectId!.Value);
                        GiveWaypoints(fi, fi.ObjectId.Value, HeliWaypoints(fi, 1, true));
                        fi.Note = "Route handed over (waypoints)";
                    }
                    else
                    {
                        SetAtc(fi);
                        _sim.SetFlightPlan(fi.ObjectId!.Value, fi.Leg.PlanPathNoExt);
                        fi.Note = "Flight plan handed over";
                    }
                    fi.PlanGiven = true;
                    // The handover time drives the helicopter lift-off check, the departing notes,
                    // and OnObjectRemoved's test for early deletions.
                    fi.PlanGivenWall = _wall();
                    fi.TurnedAround = false;
                    fi.State = FlightState.Departing;
                    _log($"{fi.Registration} {fi.Flight}: departing {fi.Leg.From} for {fi.Leg.To}"
                         + (fi.IsHelicopter ? " (helicopter, flying by waypoints)." : "."));
                    return;
                }
                // 15 nm of slack beyond Range stops an aircraft near the edge from being removed
                // and respawned repeatedly. For example, with Range 40 it is removed only beyond
                // 55 nm.
                if (fi.DistanceNm > Options.RangeNm + 15)
                {
                    Despawn(fi);
                    fi.State = FlightState.Waiting;
                    fi.Note = "Removed: you moved out of range";
                    return;
                }
                double untilDep = fi.DepartAbs - now;
                fi.Note = (fi.IsHelicopter ? "On the pad" : "At the gate") + ", departs " + ClockText(fi.DepartAbs)
                          + (untilDep >= 1 ? $" (in {Math.Ceiling(untilDep):0} min)" : " (any moment)");
                return;
            }
            case FlightState.Departing:
                UpdateDistance(fi, user);
                // Only a helicopter that started on the pad, has never been seen airborne and has
                // not already been restarted qualifies, and only 90 wall seconds after its
                // handover.
                if (fi.IsHelicopter && !fi.SpawnedEnroute && !fi.SeenAirborne && !fi.HeliRestartedInAir
                    && fi.PlanGivenWall is DateTime planGiven && (_wall() - planGiven).TotalSeconds >= 90)
                {
                    Despawn(fi);
                    fi.HeliRestartedInAir = true;
                    var next = fi.Leg.Route.Count > 1 ? fi.Leg.Route[1] : originPos;
                    // Recreated 300 ft above the pad elevation, facing the first route point, as a
                    // non-ATC object. The request goes through the normal Spawning path.
                    fi.PendingRequest = _sim.CreateNonAtc(fi.Title, fi.Livery, TailFor(fi), originPos, origin.ElevationFt + 300,
                        Geo.BearingDeg(originPos, next), false, 40);
                    fi.SpawnedEnroute = true;
                    // Combined with HeliRestartedInAir, this makes OnObjectCreated give waypoints
                    // from index 1 with the pad climb-out included.
                    fi.ResumeIndex = 1;
                    fi.Position = originPos;
                    fi.PendingSinceWall = _wall();
                    fi.State = FlightState.Spawning;
                    fi.Note = "Didn't lift off from the pad: starting it just above the pad";
                    _log($"{fi.Registration} {fi.Flight}: the helicopter didn't lift off at {fi.Leg.From}, so it's recreated just above the pad and flies its route from there. MSFS's AI doesn't fly helicopters from a standing start.");
                    return;
                }
                fi.Note = DepartingNote(fi, now);
                return;
            case FlightState.Airborne:
                UpdateDistance(fi, user);
                // A removed helicopter keeps its arrival note. A note set by OnObjectState for an
                // aircraft down far from its destination is also kept.
                if ((fi.IsHelicopter && TrackHelicopter(fi)) || fi.Note.StartsWith("On the ground")) return;
                fi.Note = AirborneNote(fi);
                return;
            case FlightState.Landed:
                UpdateDistance(fi, user);
                StepLanded(fi, now);
                return;
            default:
                return;
        }
    }

    private void UpdateDistance(FlightInstance fi, GeoPoint user)
    {
        // No position is known until the first state report, so the distance is left as it was.
        if (fi.Position is not null)
            fi.DistanceNm = Geo.DistanceNm(user, fi.Position);
    }

    private bool TrySpawn(FlightInstance fi, double now, GeoPoint user, bool force)
    {
        // force, from ForceSpawn, bypasses the aircraft limit, the range checks and the wait for a
        // runway start.
        if (!force && ActiveCount >= Options.MaxActive)
        {
            fi.Note = $"Waiting: {Options.MaxActive} aircraft limit reached";
            return false;
        }
        fi.IsHelicopter = HelicopterTitles.Contains(fi.Title);
        var origin = _pkg!.Airports[fi.Leg.From];
        var originPos = new GeoPoint(origin.Lat, origin.Lon);

        // Up to 2 minutes after departure the flight still starts at its origin. After that it is
        // placed along its route.
        if (now < fi.DepartAbs + 2)
        {
            double dist = Geo.DistanceNm(user, originPos);
            fi.DistanceNm = dist;
            // Aeroplanes with no parking spot are created on the runway only from their departure
            // time on, so they wait here until then.
            if (fi.NoParking && !fi.IsHelicopter && now < fi.DepartAbs && !force)
            {
                fi.Note = "⚠ No parking spot big enough at " + origin.Icao + ": starts on the runway at " + ClockText(fi.DepartAbs);
                return false;
            }
            if (!force && dist > Options.RangeNm)
            {
                fi.Note = $"Out of range ({dist:0} nm)";
                return false;
            }
            if (fi.IsHelicopter)
            {
                var next = fi.Leg.Route.Count > 1 ? fi.Leg.Route[1] : originPos;
                fi.PendingRequest = _sim.CreateNonAtc(fi.Title, fi.Livery, TailFor(fi), originPos, origin.ElevationFt,
                    Geo.BearingDeg(originPos, next), true, 0);
                fi.SpawnedEnroute = false;
            }
            else if (fi.NoParking)
            {
                // Created en route with progress 0 and its flight plan, which places the aircraft
                // at the runway rather than at a gate.
                fi.PendingRequest = _sim.CreateEnroute(fi.Title, fi.Livery, TailFor(fi), fi.Leg.FlightNumberInt, fi.Leg.PlanPathNoExt, 0);
                fi.SpawnedEnroute = true;
                fi.Position = originPos;
            }
            else
            {
                fi.PendingRequest = _sim.CreateParked(fi.Title, fi.Livery, TailFor(fi), origin.Icao);
                fi.SpawnedEnroute = false;
            }
        }
        else
        {
            // Fraction of block time already flown. For example, a block of 120 minutes at 60
            // minutes after departure gives 0.5. Max(1, …) keeps a zero block time from dividing
            // by zero.
            double progress = (now - fi.DepartAbs) / Math.Max(1, fi.BlockMinutes);
            if (progress > 0.95)
            {
                fi.Note = "Almost at its destination; not spawned";
                return false;
            }
            // Geo.Along gives the point at that fraction and a fractional route position.
            // Aeroplanes pass that position to the en-route create call.
            var (pos, along) = Geo.Along(fi.Leg.Route, progress);
            double dist = Geo.DistanceNm(user, pos);
            fi.DistanceNm = dist;
            if (!force && dist > Options.RangeNm)
            {
                fi.Note = $"Out of range ({dist:0} nm)";
                return false;
            }
            if (fi.IsHelicopter)
            {
                // The next route point after the fractional position, clamped to the last. For
                // example, along 2.4 gives index 3.
                int nextIndex = Math.Min(fi.Leg.Route.Count - 1, (int)Math.Floor(along) + 1);
                fi.ResumeIndex = nextIndex;
                fi.PendingRequest = _sim.CreateNonAtc(fi.Title, fi.Livery, TailFor(fi), pos, HeliCruiseFt(fi),
                    Geo.BearingDeg(pos, fi.Leg.Route[nextIndex]), false, HeliKts(fi));
            }
            else
            {
                fi.PendingRequest = _sim.CreateEnroute(fi.Title, fi.Livery, TailFor(fi), fi.Leg.FlightNumberInt, fi.Leg.PlanPathNoExt, along);
            }
            fi.SpawnedEnroute = true;
            fi.Position = pos;
        }
        fi.PendingSinceWall = _wall();
        fi.State = FlightState.Spawning;
        // The runway case has to be checked first because it also sets SpawnedEnroute.
        fi.Note = fi.NoParking && !fi.IsHelicopter && now < fi.DepartAbs + 2
            ? "Spawning on the runway at " + origin.Icao + "…"
            : fi.SpawnedEnroute ? "Spawning in flight…" : "Spawning at " + origin.Icao + "…";
        return true;
    }

    /// <summary>Spawn a flight right away, ignoring range and the aircraft limit.</summary>
    public bool ForceSpawn(FlightInstance fi)
    {
        // Needs a tick time, since the spawn point depends on it.
        if (_pkg == null || _lastNow is not double now) return false;
        if (fi.State is not (FlightState.Waiting or FlightState.Spawning or FlightState.Missed or FlightState.Failed))
            return false;
        // Never spawns later than 10% of block time (at least 1 minute) before arrival, so
        // TrySpawn stays under its 0.95 cutoff. For example, with dep 680, arrive 800, a block of
        // 120 and now 795, at becomes 788 and progress 0.9.
        double at = Math.Min(now, fi.ArriveAbs - Math.Max(1, fi.BlockMinutes * 0.1));
        // Resetting to Waiting lets Failed or Missed flights go through again. If a create request
        // was still pending, it is replaced, so its late object has no match and OnObjectCreated
        // removes it.
        fi.State = FlightState.Waiting;
        // The user position is a dummy, because force skips the range checks.
        return TrySpawn(fi, at, new GeoPoint(0, 0), true);
    }

    private void SetAtc(FlightInstance fi)
    {
        // Helicopters and instances without an object get no ATC identity.
        if (fi.ObjectId is not uint id || fi.IsHelicopter) return;
        int number = fi.Leg.FlightNumberInt;
        _sim.SetAtcIdentity(id, fi.Schedule.AtcAirline,
            number > 0 ? number.ToString(CultureInfo.InvariantCulture) : fi.Leg.FlightNumber);
    }

    private string DepartingNote(FlightInstance fi, double now)
    {
        // 45 schedule minutes after departure without leaving the ground counts as stuck, whatever
        // the ground speed.
        if (!fi.SeenAirborne && now > fi.DepartAbs + 45)
            return "Still on the ground 45 min after its departure time. MSFS's AI may be stuck; right-click → Spawn now to start it again.";

        // Whole wall minutes since the handover, 0 when no handover was recorded.
        int minutes = fi.PlanGivenWall is DateTime given ? (int)Math.Floor((_wall() - given).TotalMinutes) : 0;
        var since = minutes < 1 ? "just now" : $"{minutes} min";
        if (fi.IsHelicopter)
        {
            return fi.SpawnedEnroute
                ? $"Joining its route to {fi.Leg.To} ({since})"
                : $"Lifting off for {fi.Leg.To} · {since} since its route was handed over";
        }
        if (fi.SpawnedEnroute && fi.NoParking && !fi.SeenAirborne)
            return "Starting on the runway at " + fi.Leg.From + " (no parking spot big enough) · " + since;
        if (fi.SpawnedEnroute)
            return $"Joining its flight to {fi.Leg.To} ({since})";
        // From 2 to 40 knots counts as taxiing, and from 40 knots as the takeoff roll.
        if (fi.GroundSpeedKts >= 2 && fi.GroundSpeedKts < 40)
            return "Taxiing to the runway · " + since + " since its flight plan. Takeoff is usually 5–15 min after the plan.";
        if (fi.GroundSpeedKts >= 40)
            return "Taking off";
        if (minutes >= 1)
            return "Waiting for ATC clearance and pushback · " + since + ". Normal: MSFS's AI often takes 5–15 min to leave the gate.";
        return "Flight plan handed over. Waiting for ATC clearance and pushback";
    }

    private void GiveWaypoints(FlightInstance fi, uint objectId, List<AiWaypoint> waypoints)
    {
        // Resets progress tracking, because HeliReached indexes into this new list.
        fi.HeliRoute = waypoints;
        fi.HeliReached = -1;
        fi.HoverSinceWall = null;
        fi.HoverNudged = false;
        _sim.SetWaypoints(objectId, waypoints);
    }

    /// <summary>
    /// Follows a helicopter along its waypoints: removes it once it has hovered over its
    /// destination for a while, and re-sends the rest of its route if it hovers en route.
    /// Returns true when the helicopter was removed.
    /// </summary>
    private bool TrackHelicopter(FlightInstance fi)
    {
        var route = fi.HeliRoute;
        if (route is not { Count: > 0 } || fi.Position is null || fi.ObjectId is not uint id) return false;

        // Scans every later point, so reaching a later waypoint also marks the ones before it as
        // passed.
        for (int i = fi.HeliReached + 1; i < route.Count; i++)
        {
            if (Geo.DistanceNm(fi.Position, new GeoPoint(route[i].Lat, route[i].Lon)) < 0.4)
            {
                fi.HeliReached = i;
                _log($"{fi.Registration} {fi.Flight}: passed waypoint {i + 1} of {route.Count} at {fi.AltitudeFt:0} ft.");
            }
        }

        var dest = fi.Leg.Route[fi.Leg.Route.Count - 1];
        // A missing altitude reads as 0, which counts as low over the destination.
        double aboveDest = fi.AltitudeFt.GetValueOrDefault() - fi.Leg.ToElevFt;
        // Within 0.6 nm of the destination and under 600 ft above it for 20 wall seconds, the
        // helicopter is removed as arrived.
        if (Geo.DistanceNm(fi.Position, dest) < 0.6 && aboveDest < 600)
        {
            fi.OverDestWall ??= _wall();
            if ((_wall() - fi.OverDestWall.Value).TotalSeconds >= 20)
            {
                Despawn(fi);
                fi.HeliRoute = null;
                fi.OverDestWall = null;
                fi.HoverSinceWall = null;
                fi.State = FlightState.Done;
                fi.Note = "Arrived over " + fi.Leg.To + " and removed (MSFS's AI won't set helicopters down)";
                _log($"{fi.Registration} {fi.Flight}: arrived over {fi.Leg.To} at {aboveDest:0} ft above the airport. MSFS's AI doesn't land helicopters, so it's removed here; its next flight appears on the pad.");
                return true;
            }
        }
        else
        {
            // Leaving the area restarts the 20-second count.
            fi.OverDestWall = null;
        }

        // Anything at 8 knots or more counts as moving and clears the hover timer.
        if (fi.GroundSpeedKts >= 8)
        {
            fi.HoverSinceWall = null;
            return false;
        }
        fi.HoverSinceWall ??= _wall();
        // After 120 wall seconds of hovering, the remaining waypoints are sent again, once per
        // route handover, and only if any remain.
        if (!fi.HoverNudged && (_wall() - fi.HoverSinceWall.Value).TotalSeconds >= 120 && fi.HeliReached + 1 < route.Count)
        {
            fi.HoverNudged = true;
            int from = fi.HeliReached + 1;
            var rest = route.Skip(from).ToList();
            _sim.SetWaypoints(id, rest);
            fi.HeliRoute = rest;
            // -1 because the shortened list starts at index 0 again.
            fi.HeliReached = -1;
            _log($"{fi.Registration} {fi.Flight}: hovering for 2 minutes {(from > 0 ? $"after waypoint {from}" : "before its first waypoint")}; gave it the rest of its route again ({rest.Count} waypoints).");
        }
        return false;
    }

    private string AirborneNote(FlightInstance fi)
    {
        if (fi.Position is null) return "In flight to " + fi.Leg.To;
        var dest = fi.Leg.Route[fi.Leg.Route.Count - 1];
        // A helicopter counts as hovering after 30 wall seconds below the hover speed, and the
        // note then shows its altitude and distance.
        if (fi.IsHelicopter && fi.HoverSinceWall is DateTime hoverSince && (_wall() - hoverSince).TotalSeconds >= 30)
        {
            return $"Hovering at {fi.AltitudeFt:0} ft, {Geo.DistanceNm(fi.Position, dest):0} nm from {fi.Leg.To}"
                   + (fi.HoverNudged ? " (route sent again)" : "");
        }
        double toGo = Geo.DistanceNm(fi.Position, dest);
        // Within 3 nm of the last route point the note says it is landing.
        return toGo < 3 ? "Landing at " + fi.Leg.To : $"In flight to {fi.Leg.To} · {toGo:0} nm to go";
    }

    private void StepLanded(FlightInstance fi, double now)
    {
        var wallNow = _wall();
        // 0 when no landing time was recorded, which keeps every time threshold below unmet.
        double sinceLanded = fi.LandedWall is DateTime landed ? (wallNow - landed).TotalSeconds : 0;

        // Without parking, the aircraft finishes once it has stood still after 30 seconds on the
        // ground, or at LandedLingerSeconds at the latest.
        if (!Options.ParkAfterLanding)
        {
            if ((fi.GroundSpeedKts < 1 && sinceLanded > 30) || sinceLanded > Options.LandedLingerSeconds)
                FinishArrival(fi, now);
            return;
        }

        bool still = fi.GroundSpeedKts < 1;
        if (!still) fi.StillSinceWall = null;
        else fi.StillSinceWall ??= wallNow;
        double stillFor = fi.StillSinceWall is DateTime stillSince ? (wallNow - stillSince).TotalSeconds : 0;

        if (fi.AtGateWall is DateTime atGate)
        {
            // Moving again after being marked at the gate cancels the gate state.
            if (!still)
            {
                fi.AtGateWall = null;
                fi.Note = "Taxiing to parking at " + fi.Leg.To;
            }
            else if ((wallNow - atGate).TotalSeconds >= Options.GateDwellSeconds)
            {
                FinishArrival(fi, now);
                return;
            }
        }
        else
        {
            bool enginesOff = fi.SeenEnginesRunning && !fi.EnginesRunning;
            // Counts as parked once landed more than 60 seconds ago and stopped for 10 seconds
            // after its engines were seen running and then off, or otherwise for
            // ParkedStillSeconds.
            if (still && sinceLanded > 60 && (enginesOff ? stillFor >= 10 : stillFor >= Options.ParkedStillSeconds))
            {
                fi.AtGateWall = wallNow;
                // A turnaround that is already due reuses the aircraft straight away instead of
                // waiting out the gate dwell.
                if (FindTurnaround(fi, now) != null)
                {
                    FinishArrival(fi, now);
                    return;
                }
                fi.Note = $"Parked at {fi.Leg.To}. Removed in about {Options.GateDwellSeconds / 60d:0} min";
                _log($"{fi.Registration} {fi.Flight}: parked at {fi.Leg.To}.");
            }
            else if (sinceLanded > 30)
            {
                fi.Note = still
                    ? "Holding on the way to parking at " + fi.Leg.To + " (a short stop is normal)"
                    : "Taxiing to parking at " + fi.Leg.To;
            }
        }

        // An aircraft that never reaches a gate within TaxiInMaxSeconds of landing is finished
        // anyway.
        if (fi.State == FlightState.Landed && sinceLanded > Options.TaxiInMaxSeconds && fi.AtGateWall is null)
            FinishArrival(fi, now);
    }

    /// <summary>The same aircraft's next leg, if it leaves from here soon enough to reuse the aircraft.</summary>
    private FlightInstance? FindTurnaround(FlightInstance fi, double now)
    {
        var s = fi.Schedule;
        // The next leg wraps to leg 0 of the following cycle. For example, with 3 legs, leg 2 of
        // cycle 5 continues as leg 0 of cycle 6.
        int nextLeg = (fi.Leg.Index + 1) % s.Legs.Count;
        long cycle = nextLeg == 0 ? fi.Cycle + 1 : fi.Cycle;
        _byKey.TryGetValue($"{s.Id}:{nextLeg}:{cycle}", out var next);
        // The next leg must still be Waiting, leave from this leg's destination, depart within
        // TurnaroundReuseMinutes, and depart no more than 2 minutes ago. The negated comparisons
        // also reject NaN times.
        if (next == null || next.State != FlightState.Waiting || next.Leg.From != fi.Leg.To
            || !(next.DepartAbs - now <= Options.TurnaroundReuseMinutes) || !(next.DepartAbs > now - 2))
            return null;
        return next;
    }

    private void FinishArrival(FlightInstance fi, double now)
    {
        var next = FindTurnaround(fi, now);
        if (next != null)
        {
            // The object moves to the next instance without being removed from the sim. Later
            // callbacks for this ObjectId then match the next instance.
            next.ObjectId = fi.ObjectId;
            next.OnGround = true;
            next.GroundSpeedKts = 0;
            next.Position = fi.Position;
            next.State = FlightState.Parked;
            // Marks the reuse so OnObjectRemoved treats the sim removing the parked aircraft as
            // normal.
            next.TurnedAround = true;
            next.IsHelicopter = fi.IsHelicopter;
            next.Note = "Turned around from flight " + fi.Flight;
            // Cleared so this finished instance no longer claims the object.
            fi.ObjectId = null;
            fi.State = FlightState.Done;
            fi.Note = "Landed; staying for flight " + next.Flight;
            _log($"{fi.Registration}: landed at {fi.Leg.To}, staying for flight {next.Flight}.");
            return;
        }
        Despawn(fi);
        fi.State = FlightState.Done;
        fi.Note = "Landed at " + fi.Leg.To;
        _log($"{fi.Registration} {fi.Flight}: landed at {fi.Leg.To}, removed.");
    }

    private void Despawn(FlightInstance fi)
    {
        // ObjectId is cleared before the bridge calls, so a removal callback for this id no longer
        // matches this instance. Tracking stops before the object is removed.
        if (fi.ObjectId is uint id)
        {
            fi.ObjectId = null;
            _sim.Untrack(id);
            _sim.Remove(id);
        }
        // Resets per-flight tracking, but callers set State, Note and PendingRequest themselves.
        fi.PlanGiven = false;
        fi.PlanGivenWall = null;
        fi.SeenAirborne = false;
        fi.LandedWall = null;
        fi.StillSinceWall = null;
        fi.AtGateWall = null;
        fi.SeenEnginesRunning = false;
        fi.AltitudeFt = null;
    }

    private void Prune(double now)
    {
        // Walks backwards so RemoveAt does not shift entries that are still to be visited.
        for (int i = Instances.Count - 1; i >= 0; i--)
        {
            var fi = Instances[i];
            // Finished instances stay listed for 60 minutes after the overrun limit. For example,
            // arrival 700 with an overrun of 30 is pruned after minute 790.
            if (!fi.IsActive && fi.ArriveAbs + Options.OverrunMinutes + 60 < now)
            {
                Instances.RemoveAt(i);
                _byKey.Remove(fi.Key);
            }
        }
    }

    public void OnObjectCreated(uint requestId, uint objectId)
    {
        var fi = Instances.FirstOrDefault(i => i.PendingRequest == requestId);
        // An unknown request, or one whose instance stopped spawning (cancelled, removed,
        // re-forced), leaves an object nobody owns, so it is removed.
        if (fi == null || fi.State != FlightState.Spawning)
        {
            _sim.Remove(objectId);
            return;
        }
        fi.PendingRequest = null;
        fi.ObjectId = objectId;
        _sim.Track(objectId);
        // Helicopters are skipped inside SetAtc. Aeroplanes get their identity even before a
        // flight plan.
        SetAtc(fi);
        if (fi.SpawnedEnroute && fi.IsHelicopter)
        {
            // En-route helicopters fly straight into their waypoints from ResumeIndex. The pad
            // climb-out is added only after an in-air restart.
            GiveWaypoints(fi, objectId, HeliWaypoints(fi, fi.ResumeIndex, fi.HeliRestartedInAir));
            fi.State = FlightState.Departing;
            fi.SeenAirborne = false;
            fi.PlanGiven = true;
            fi.PlanGivenWall = _wall();
            fi.Note = "Joining its route to " + fi.Leg.To;
        }
        else if (fi.SpawnedEnroute)
        {
            // En-route aeroplanes already carry their flight plan from the create call, so they go
            // straight to Departing.
            fi.State = FlightState.Departing;
            fi.SeenAirborne = false;
            fi.PlanGiven = true;
            fi.PlanGivenWall = _wall();
            fi.Note = "Joining its flight to " + fi.Leg.To;
        }
        else
        {
            fi.State = FlightState.Parked;
            fi.OnGround = true;
            fi.Note = (fi.IsHelicopter ? "On the pad" : "At the gate") + ", departs " + ClockText(fi.DepartAbs);
        }
        _log($"{fi.Registration} {fi.Flight}: created (object {objectId}).");
    }

    public void OnObjectRemoved(uint objectId)
    {
        // Only instances holding this object are affected. Removals of objects that were never
        // matched are ignored.
        var fi = Instances.FirstOrDefault(i => i.ObjectId == objectId);
        if (fi == null) return;
        fi.ObjectId = null;
        // An inactive instance only loses its object reference.
        if (!fi.IsActive) return;

        // The sim removing an aircraft after landing counts as a normal arrival.
        if (fi.State == FlightState.Landed)
        {
            fi.State = FlightState.Done;
            fi.LandedWall = null;
            fi.StillSinceWall = null;
            fi.AtGateWall = null;
            fi.Note = "Landed at " + fi.Leg.To + " (MSFS removed it at the gate, as it does after a flight)";
            _log($"{fi.Registration} {fi.Flight}: landed at {fi.Leg.To}; MSFS removed it after its flight, which is normal.");
            return;
        }

        // A reused aircraft removed while waiting at the gate goes back to Waiting, and a fresh
        // one is spawned at its lead time.
        if (fi.State == FlightState.Parked && fi.TurnedAround)
        {
            fi.TurnedAround = false;
            fi.PlanGiven = false;
            fi.PlanGivenWall = null;
            fi.AltitudeFt = null;
            fi.State = FlightState.Waiting;
            fi.RetryAfterWall = null;
            var backAt = ClockText(fi.DepartAbs - Options.LeadMinutes);
            fi.Note = "MSFS removed it after its last flight (normal). Back at " + fi.Leg.From + " " + backAt;
            _log($"{fi.Registration}: MSFS removed it at {fi.Leg.From} after its flight, which is normal. It reappears at the gate at {backAt} for flight {fi.Flight}.");
            return;
        }

        bool inRange = fi.DistanceNm is double rangeNm && rangeNm <= Options.RangeNm;
        // With no handover time this is MaxValue, which never passes the 5-minute test below.
        double minutesSincePlan = fi.PlanGivenWall is DateTime given ? (_wall() - given).TotalMinutes : double.MaxValue;
        string where = fi.DistanceNm is double dist ? $" {dist:0} nm from you" : "";

        // Deletion in range within 5 minutes of the handover is taken as the sim rejecting the
        // aircraft or route, so the flight fails without retries.
        if (inRange && minutesSincePlan <= 5)
        {
            fi.PendingRequest = null;
            fi.PlanGiven = false;
            fi.PlanGivenWall = null;
            fi.SeenAirborne = false;
            fi.LandedWall = null;
            fi.StillSinceWall = null;
            fi.AtGateWall = null;
            fi.SeenEnginesRunning = false;
            fi.AltitudeFt = null;
            fi.State = FlightState.Failed;
            fi.Note = fi.IsHelicopter
                ? "MSFS deleted it as it started its route. This helicopter may not fly as AI; try a default helicopter."
                : "MSFS deleted it as it started its flight. This aircraft or livery may not fly as AI, or ATC couldn't use the route. Try a default aircraft such as Airbus A320 Neo Asobo.";
            _log($"{fi.Registration} {fi.Flight}: MSFS deleted it{where}, {minutesSincePlan * 60:0} s after it got its flight plan. It wasn't a range problem: usually \"{fi.Title}\" can't fly as AI, or ATC couldn't use the route. Right-click → Spawn now to try again.");
            return;
        }

        // Any other removal counts toward a limit of 3. This counter is never reset here, so a
        // third removal at any point fails the flight.
        fi.SimRemovals++;
        fi.PendingRequest = null;
        fi.PlanGiven = false;
        fi.PlanGivenWall = null;
        fi.SeenAirborne = false;
        fi.LandedWall = null;
        fi.StillSinceWall = null;
        fi.AtGateWall = null;
        fi.SeenEnginesRunning = false;
        fi.AltitudeFt = null;
        if (fi.SimRemovals >= 3)
        {
            fi.State = FlightState.Failed;
            fi.Note = "The sim keeps removing this aircraft. Try a smaller Range, or a different aircraft title.";
            _log(fi.Registration + " " + fi.Flight + ": removed by the sim 3 times; giving up on this flight.");
            return;
        }
        // The two-minute wall back-off is enforced by the Waiting step before it spawns again.
        fi.RetryAfterWall = _wall().AddMinutes(2);
        fi.State = FlightState.Waiting;
        fi.TurnedAround = false;
        fi.Note = inRange
            ? "Removed by the sim. It comes back in 2 minutes."
            : "Removed by the sim (too far from you). It comes back when you're in range.";
        _log(inRange
            ? $"{fi.Registration} {fi.Flight}: removed by the sim{where}. Trying again in 2 minutes."
            : $"{fi.Registration} {fi.Flight}: removed by the sim{where}, probably out of its range. Will respawn when you're closer.");
    }

    public void OnObjectState(uint objectId, double lat, double lon, double altFt, bool onGround, double groundSpeedKts, bool? enginesRunning = null)
    {
        var fi = Instances.FirstOrDefault(i => i.ObjectId == objectId);
        if (fi == null) return;

        // Updated unconditionally, so distance, hover and landing checks always see the latest
        // report.
        fi.Position = new GeoPoint(lat, lon);
        fi.AltitudeFt = altFt;
        fi.OnGround = onGround;
        fi.GroundSpeedKts = groundSpeedKts;
        // Engine state is optional. SeenEnginesRunning stays true once set until Despawn or
        // SimLost clears it.
        if (enginesRunning is bool running)
        {
            fi.EnginesRunning = running;
            if (running) fi.SeenEnginesRunning = true;
        }

        // Aeroplanes and en-route helicopters count as airborne whenever they are off the ground.
        // Pad helicopters also need more than 60 ft above the departure elevation, with negative
        // elevations taken as 0; for example, at an elevation of 120 that is above 180 ft.
        bool airborne = !onGround && (!fi.IsHelicopter || fi.SpawnedEnroute || altFt > Math.Max(fi.Leg.FromElevFt, 0) + 60);
        if (fi.State == FlightState.Departing && airborne)
        {
            fi.SeenAirborne = true;
            fi.State = FlightState.Airborne;
            fi.Note = "In flight to " + fi.Leg.To;
            _log($"{fi.Registration} {fi.Flight}: took off from {fi.Leg.From}.");
            return;
        }

        // Landing means on the ground, or a helicopter within 25 ft of the destination elevation
        // at under 5 knots, after having been seen airborne.
        if (fi.State == FlightState.Airborne && fi.SeenAirborne
            && (onGround || (fi.IsHelicopter && altFt < fi.Leg.ToElevFt + 25 && groundSpeedKts < 5)))
        {
            var dest = fi.Leg.Route[fi.Leg.Route.Count - 1];
            double fromDest = Geo.DistanceNm(new GeoPoint(lat, lon), dest);
            // More than 10 nm from the destination, the aircraft stays Airborne with an "On the
            // ground" note. Step keeps that note until a report shows it flying on, and the log
            // line is written only when the note first appears.
            if (fromDest > 10)
            {
                if (!fi.Note.StartsWith("On the ground"))
                    _log($"{fi.Registration} {fi.Flight}: reported on the ground {fromDest:0} nm from {fi.Leg.To}; waiting for it to fly on.");
                fi.Note = $"On the ground {fromDest:0} nm from {fi.Leg.To}";
                return;
            }
            fi.State = FlightState.Landed;
            fi.LandedWall = _wall();
            fi.StillSinceWall = null;
            fi.AtGateWall = null;
            fi.Note = "Landed at " + fi.Leg.To;
            _log($"{fi.Registration} {fi.Flight}: touched down at {fi.Leg.To}.");
        }
        else if (fi.State == FlightState.Airborne && fi.Note.StartsWith("On the ground"))
            fi.Note = AirborneNote(fi);
    }

    public bool CancelFlight(FlightInstance fi)
    {
        // Skipped and Done flights cannot be cancelled. Others become Skipped, which Step ignores,
        // while their key stays in _byKey so Generate does not recreate them.
        if (fi.State is FlightState.Skipped or FlightState.Done) return false;
        Despawn(fi);
        fi.PendingRequest = null;
        fi.State = FlightState.Skipped;
        fi.Note = "Cancelled by you (this flight only)";
        _log(fi.Registration + " " + fi.Flight + ": cancelled.");
        return true;
    }

    public bool RemoveSchedule(Schedule s)
    {
        // Only a schedule of the loaded package can be removed.
        if (_pkg == null || !_pkg.Schedules.Contains(s)) return false;
        foreach (var fi in Instances.Where(i => ReferenceEquals(i.Schedule, s)).ToList())
        {
            Despawn(fi);
            Instances.Remove(fi);
            _byKey.Remove(fi.Key);
        }
        // A new package object is built rather than the existing list being changed, so Package
        // returns this new instance from now on.
        _pkg = new TrafficPackage
        {
            Name = _pkg.Name,
            Folder = _pkg.Folder,
            Airports = _pkg.Airports,
            Schedules = _pkg.Schedules.Where(x => !ReferenceEquals(x, s)).ToList()
        };
        _log($"{s.Registration}: schedule deleted ({s.Legs.Count} leg{(s.Legs.Count == 1 ? "" : "s")}).");
        return true;
    }

    public void OnObjectAtc(uint objectId, string? airline, string? flightNumber, string? atcId)
    {
        var fi = Instances.FirstOrDefault(i => i.ObjectId == objectId);
        if (fi == null) return;
        airline = airline?.Trim() ?? "";
        flightNumber = flightNumber?.Trim() ?? "";
        atcId = atcId?.Trim() ?? "";
        // Airline plus flight number is used when both exist and the number is not "0". Otherwise
        // the ATC id is used.
        var callsign = airline.Length > 0 && flightNumber.Length > 0 && flightNumber != "0"
            ? airline + " " + flightNumber
            : atcId;
        // Logs only when the callsign changes.
        if (callsign == fi.AtcCallsign) return;
        fi.AtcCallsign = callsign;
        if (callsign.Length > 0)
            _log($"{fi.Registration} {fi.Flight}: MSFS calls it “{callsign}” on ATC" + (airline.Length == 0 ? " (no airline callsign set)." : "."));
    }

    private void SpawnFailed(FlightInstance fi, string? simSays = null)
    {
        fi.PendingRequest = null;
        fi.FailedSpawns++;
        var detail = simSays == null ? "" : " (" + simSays + ")";
        // Tries 1 and 2 retry after one wall minute. The third failure fails the flight.
        // FailedSpawns is not reset by a later success.
        if (fi.FailedSpawns < 3)
        {
            fi.State = FlightState.Waiting;
            fi.RetryAfterWall = _wall().AddMinutes(1);
            fi.Note = $"The sim didn't create it{detail} (try {fi.FailedSpawns} of 3). Retrying in a minute.";
            _log($"{fi.Registration} {fi.Flight}: MSFS didn't create \"{fi.Title}\"{detail}. Retrying in a minute.");
            return;
        }
        fi.State = FlightState.Failed;
        fi.Note = "MSFS didn't create it after 3 tries. Usually: the aircraft isn't loaded in this MSFS session (add-on managers: enable it before starting MSFS), or it can't fly as AI.";
        _log($"{fi.Registration} {fi.Flight}: MSFS didn't create \"{fi.Title}\" after 3 tries{detail}. MSFS only knows aircraft that were in the Community folder when it started: if you use an add-on manager such as Add-on Linker, enable this package and restart MSFS. Aircraft without AI support can't be created either.");
    }

    public void OnCreateRejected(uint requestId, string code)
    {
        var fi = Instances.FirstOrDefault(i => i.PendingRequest == requestId && i.State == FlightState.Spawning);
        if (fi == null) return;
        // Looked up without indexing, so a missing airport only changes the note text.
        var origin = _pkg?.Airports.GetValueOrDefault(fi.Leg.From);

        switch (code)
        {
            case "OBJECT_CONTAINER":
                fi.PendingRequest = null;
                fi.State = FlightState.Failed;
                fi.Note = "⚠ MSFS doesn't have this aircraft loaded. Add-on managers: enable the package, then restart MSFS.";
                _log($"{fi.Registration} {fi.Flight}: MSFS says it has no aircraft called \"{fi.Title}\" in this session. If you use an add-on manager such as Add-on Linker, enable this package and restart MSFS.");
                return;
            case "OBJECT_AI":
            case "OBJECT_ATC":
                fi.PendingRequest = null;
                fi.State = FlightState.Failed;
                fi.Note = "⚠ MSFS says this aircraft can't be used as AI traffic. Try another aircraft or livery.";
                _log($"{fi.Registration} {fi.Flight}: MSFS refused \"{fi.Title}\" as AI traffic ({code}).");
                return;
            case "OBJECT_OUTSIDE_REALITY_BUBBLE":
                fi.PendingRequest = null;
                fi.State = FlightState.Waiting;
                fi.RetryAfterWall = _wall().AddMinutes(2);
                fi.Note = "Too far from you for MSFS to create it. Trying again in 2 minutes.";
                _log(fi.Registration + " " + fi.Flight + ": outside the area MSFS simulates around you; trying again in 2 minutes.");
                return;
            // Rejected helicopters fail outright. A gate spawn of an aeroplane is retried from the
            // runway once. Anything else counts as an ordinary failed try.
            case "CREATE_OBJECT_FAILED":
                if (fi.IsHelicopter)
                {
                    fi.PendingRequest = null;
                    fi.State = FlightState.Failed;
                    fi.Note = "⚠ MSFS refused to create this helicopter as AI traffic. MSFS 2020 can't do helicopters at all; in MSFS 2024, try another helicopter.";
                    _log($"{fi.Registration} {fi.Flight}: MSFS refused to create the helicopter \"{fi.Title}\" (CREATE_OBJECT_FAILED). MSFS 2020 doesn't support helicopters as AI traffic; in MSFS 2024 this model may not be AI-capable.");
                    return;
                }
                if (!fi.SpawnedEnroute && !fi.IsHelicopter && !fi.NoParking)
                {
                    fi.PendingRequest = null;
                    // From now on TrySpawn waits for the departure time and creates the aircraft
                    // en route with progress 0. No back-off is set, so that can happen on the next
                    // eligible tick.
                    fi.NoParking = true;
                    fi.State = FlightState.Waiting;
                    fi.RetryAfterWall = null;
                    var icao = origin?.Icao ?? fi.Leg.From;
                    fi.Note = "⚠ No parking spot big enough at " + icao + ": starts on the runway at " + ClockText(fi.DepartAbs);
                    _log($"{fi.Registration} {fi.Flight}: MSFS couldn't park \"{fi.Title}\" at {icao}, usually because no parking spot there is big enough for it. It will start on the runway at its departure time instead.");
                    return;
                }
                break;
        }
        SpawnFailed(fi, code);
    }

    /// <summary>
    /// Hidden tails send an empty registration to the sim.
    /// </summary>
    private static string TailFor(FlightInstance fi) => fi.Schedule.HideTail ? "" : fi.Registration;

    private static double HeliKts(FlightInstance fi)
    {
        double kts = fi.Schedule.CruiseKts;
        // The schedule's cruise speed is used only when between 30 and 250 knots, exclusive. For
        // example, 0 or 300 becomes 110.
        return kts > 30 && kts < 250 ? kts : 110;
    }

    private static double HeliCruiseFt(FlightInstance fi)
    {
        // Heights are set above the higher of the two airport elevations.
        double ground = Math.Max(fi.Leg.FromElevFt, fi.Leg.ToElevFt);
        int cruise = fi.Leg.CruiseAltFt;
        if (cruise <= 0 || cruise > 10000) return ground + 1500;
        // A set cruise altitude is kept between 500 and 3000 ft above that ground. For example,
        // elevations 200 and 800 with a cruise of 1000 give 1300.
        return Math.Clamp(cruise, ground + 500, ground + 3000);
    }

    /// <summary>
    /// Waypoints for a helicopter leg from <paramref name="startIndex"/> on: an optional
    /// climb-out from the pad, the route at cruise height, then an approach and
    /// set-down over the destination.
    /// </summary>
    public static List<AiWaypoint> HeliWaypoints(FlightInstance fi, int startIndex, bool fromPad)
    {
        var leg = fi.Leg;
        var route = leg.Route;
        double kts = HeliKts(fi);
        double cruiseFt = HeliCruiseFt(fi);
        var waypoints = new List<AiWaypoint>();
        var dest = route[route.Count - 1];

        // From the pad there is a climb point 0.5 nm toward the first route point at 300 ft and 60
        // knots. When that first segment is longer than 6 nm, a cruise-height point 3 nm out is
        // added.
        if (fromPad && route.Count >= 2)
        {
            var climb = Geo.Toward(route[0], route[1], 0.5);
            waypoints.Add(new AiWaypoint(climb.Lat, climb.Lon, 300, 60, true, false));
            if (Geo.DistanceNm(route[0], route[1]) > 6)
            {
                var outbound = Geo.Toward(route[0], route[1], 3);
                waypoints.Add(new AiWaypoint(outbound.Lat, outbound.Lon, cruiseFt, kts, false, false));
            }
        }

        // Only inner route points are added, since the first and last are the origin and
        // destination. The start is at least 1 so the origin is never repeated.
        for (int i = Math.Max(1, startIndex); i < route.Count - 1; i++)
        {
            double? wanted = i - 1 < leg.WaypointAltFt.Count ? leg.WaypointAltFt[i - 1] : null;
            // A per-point altitude is used only when it is in (0, 10000] and differs from the
            // leg's CruiseAltFt by more than 1 ft. Otherwise the computed cruise height applies.
            double altFt = wanted is double w && w > 0 && w <= 10000 && Math.Abs(w - leg.CruiseAltFt) > 1 ? w : cruiseFt;
            waypoints.Add(new AiWaypoint(route[i].Lat, route[i].Lon, altFt, kts, false, false));
        }

        var beforeDest = route.Count >= 2 ? route[route.Count - 2] : dest;
        double finalNm = Geo.DistanceNm(beforeDest, dest);
        // Approach points depend on the final segment's length. Longer than 8 nm adds a cruise
        // point at distance 5 from the destination, and longer than 3 nm adds a 500 ft, 60 kt
        // point at distance 2. For example, a 4 nm final gets only the second one.
        if (finalNm > 8)
        {
            var approach = Geo.Toward(dest, beforeDest, 5);
            waypoints.Add(new AiWaypoint(approach.Lat, approach.Lon, cruiseFt, kts, false, false));
        }
        if (finalNm > 3)
        {
            var finalFix = Geo.Toward(dest, beforeDest, 2);
            waypoints.Add(new AiWaypoint(finalFix.Lat, finalFix.Lon, 500, 60, true, false));
        }
        // The list always ends with the destination at 50 ft and 15 knots, then at 0 ft and 5
        // knots.
        waypoints.Add(new AiWaypoint(dest.Lat, dest.Lon, 50, 15, true, false));
        waypoints.Add(new AiWaypoint(dest.Lat, dest.Lon, 0, 5, true, true));
        return waypoints;
    }

    public void OnRequestFailed(uint requestId, string reason)
    {
        // A failed request of any kind fails the flight with the reason given, without a retry.
        var fi = Instances.FirstOrDefault(i => i.PendingRequest == requestId);
        if (fi == null) return;
        fi.PendingRequest = null;
        fi.State = FlightState.Failed;
        fi.Note = reason;
    }
}
