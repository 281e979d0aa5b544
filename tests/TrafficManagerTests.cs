/*
 * Drives TrafficManager through the Flying fixture. The fixture sets sim time with At and lets
 * seconds pass with Seconds, and its Sim collects each request as a text line that Take hands
 * back. Tests answer as the sim would by calling OnObjectCreated, OnObjectState, OnCreateRejected
 * and OnObjectRemoved by hand, then check each FlightInstance's state and note. The default
 * package is G-ABCD flying EGLL→EGKK 08:00–09:00 and back 10:00–11:00 daily, and most timing cases
 * below are traced from those minutes.
 */
namespace SimpleFlightTraffic.Core.Tests;

public class TrafficManagerTests
{
    [Fact]
    public void An_aeroplane_flies_its_day_turns_around_and_is_removed_at_the_gate()
    {
        var f = new Flying();
        f.At("07:30");
        var first = f.Leg(0);
        // The aircraft is due 20 minutes before its 08:00 departure, so at 07:30 it only waits and
        // nothing is sent.
        Assert.Equal((FlightState.Waiting, "Appears at EGLL 07:40"), (first.State, first.Note));
        Assert.Empty(f.Sim.Take());

        f.At("07:41");
        // By 07:41 it is created parked at the gate, with title, livery, registration and airport.
        Assert.Equal(["CreateParked Airbus A320 Neo Asobo|British|G-ABCD|EGLL"], f.Sim.Take());
        Assert.Equal(FlightState.Spawning, first.State);
        // The created object is matched to the flight through the request id, here LastRequest.
        f.Traffic.OnObjectCreated(f.Sim.LastRequest, 501);
        Assert.Equal(FlightState.Parked, first.State);
        // Once created it is tracked and given its ATC identity: the trimmed airline callsign with
        // the digits 101.
        Assert.Equal(["Track 501", "SetAtcIdentity 501 Speedbird 101"], f.Sim.Take());

        f.At("07:59");
        Assert.Equal("At the gate, departs 08:00 (in 1 min)", first.Note);
        f.At("08:00");
        Assert.Equal(FlightState.Departing, first.State);
        // At departure time the identity is sent again before flight plan leg1.
        Assert.Equal(["SetAtcIdentity 501 Speedbird 101", "SetFlightPlan 501 leg1"], f.Sim.Take());

        // An airborne state report makes it Airborne, and a ground report at EGKK makes it Landed.
        f.Traffic.OnObjectState(501, 51.3, -0.3, 3000, onGround: false, 220);
        Assert.Equal(FlightState.Airborne, first.State);
        f.Traffic.OnObjectState(501, 51.15, -0.19, 202, onGround: true, 30, enginesRunning: true);
        Assert.Equal(FlightState.Landed, first.State);

        // Stopped with its engines off after landing: parked once it has stood still 10 s, and the
        // same aircraft stays for its next leg from here.
        f.Seconds(61);
        f.Traffic.OnObjectState(501, 51.15, -0.19, 202, onGround: true, 0, enginesRunning: false);
        f.At("08:58");
        // Having only just reported standing still, it is still Landed at 08:58; the 11 seconds
        // that follow complete the wait.
        Assert.Equal(FlightState.Landed, first.State);
        f.Seconds(11);
        f.At("08:58");
        var second = f.Leg(1);
        Assert.Equal((FlightState.Done, "Landed; staying for flight BA102"), (first.State, first.Note));
        // The next leg takes over object 501 already parked, and the finished leg drops its
        // ObjectId, so the object has one owner.
        Assert.Equal((FlightState.Parked, 501u), (second.State, second.ObjectId));
        Assert.Null(first.ObjectId);
        // The handover sends nothing to the sim.
        Assert.Empty(f.Sim.Take());

        f.At("10:00");
        // The second leg departs on the same object with its own identity, 102, and plan leg2.
        Assert.Equal(["SetAtcIdentity 501 Speedbird 102", "SetFlightPlan 501 leg2"], f.Sim.Take());
        f.Traffic.OnObjectState(501, 51.3, -0.3, 3000, onGround: false, 220);
        f.Traffic.OnObjectState(501, 51.47, -0.45, 83, onGround: true, 0);
        Assert.Equal(FlightState.Landed, second.State);

        // No next leg soon enough: parked at the gate, removed after the gate dwell.
        f.Seconds(61);
        // After landing at EGLL there is no next leg near enough, so the aircraft stays at the
        // gate on a countdown.
        f.At("10:59");
        f.Seconds(90);
        f.At("11:00");
        // The note counts down the gate dwell.
        Assert.Equal("Parked at EGLL. Removed in about 3 min", second.Note);
        f.Seconds(180);
        f.At("11:03");
        // Once 180 more seconds pass, the object is untracked and removed, and the flight is Done.
        Assert.Equal((FlightState.Done, "Landed at EGLL"), (second.State, second.Note));
        Assert.Equal(["Untrack 501", "Remove 501"], f.Sim.Take());
    }

    [Fact]
    public void A_flight_under_way_starts_en_route_part_way_along_its_leg()
    {
        var f = new Flying();
        f.At("08:30");
        var fi = f.Leg(0);
        // At 08:30 the flight is half way through its 08:00–09:00 span, so it is created en route
        // at fraction 0.50 with its flight number and plan.
        Assert.Equal(["CreateEnroute Airbus A320 Neo Asobo|G-ABCD|101|leg1|0.50"], f.Sim.Take());
        f.Traffic.OnObjectCreated(f.Sim.LastRequest, 7);
        Assert.Equal((FlightState.Departing, "Joining its flight to EGKK"), (fi.State, fi.Note));
        Assert.Equal(["Track 7", "SetAtcIdentity 7 Speedbird 101"], f.Sim.Take());
    }

    [Fact]
    public void A_helicopter_flies_by_waypoints_and_is_removed_over_its_destination()
    {
        var f = new Flying();
        f.Traffic.HelicopterTitles.Add("Airbus A320 Neo Asobo");
        var fi = f.Spawn("07:45", 9);
        // A title listed in HelicopterTitles is created as a non-ATC object standing at EGLL's 83
        // ft elevation, not parked at a gate.
        Assert.Equal(["CreateNonAtc Airbus A320 Neo Asobo|83 ft|ground|0 kt", "Track 9"], f.Sim.Take());
        Assert.Equal("On the pad, departs 08:00", fi.Note);

        f.At("08:00");
        Assert.Equal(["StartEngines 9", "SetWaypoints 9 (6)"], f.Sim.Take());
        // The waypoints sent are exactly what HeliWaypoints gives from the pad, starting at index
        // 1.
        Assert.Equal(TrafficManager.HeliWaypoints(fi, 1, fromPad: true), f.Sim.Waypoints);

        // Low and slow, 120 ft at 40 kt, still counts as Departing; 1500 ft at 110 kt counts as
        // Airborne.
        f.Traffic.OnObjectState(9, 51.46, -0.45, 120, onGround: false, 40);
        Assert.Equal(FlightState.Departing, fi.State);
        f.Traffic.OnObjectState(9, 51.4, -0.4, 1500, onGround: false, 110);
        Assert.Equal(FlightState.Airborne, fi.State);

        // Hovering at 3 kt over EGKK is not yet an arrival at 08:40; after 20 more seconds there
        // it is Done and removed.
        f.Traffic.OnObjectState(9, 51.1485, -0.1905, 400, onGround: false, 3);
        f.At("08:40");
        Assert.Equal(FlightState.Airborne, fi.State);
        f.Seconds(20);
        f.At("08:41");
        Assert.Equal(FlightState.Done, fi.State);
        Assert.StartsWith("Arrived over EGKK", fi.Note);
        Assert.Equal(["Untrack 9", "Remove 9"], f.Sim.Take());
    }

    [Fact]
    public void HeliWaypoints_climb_out_cruise_and_set_down_at_the_destination()
    {
        // The leg goes EGLL→EGSS through two waypoints, one at 2500 ft and one at 24000 ft.
        var f = new Flying(Sample.Json([Sample.Schedule(legs: [Sample.Leg(1, "EGLL", "EGSS", "08:00", 480, "08:40", 520,
            [new { lat = 51.7, lon = -0.1, altFt = 2500 }, new { lat = 51.8, lon = 0.1, altFt = 24000 }])])]));
        f.At("07:00");
        var w = TrafficManager.HeliWaypoints(f.Leg(0), 1, fromPad: true);
        // A cruise altitude over 10,000 ft gives 1500 ft above the higher airport (348 ft); a
        // waypoint's own altitude up to 10,000 ft is kept. 450 kt is no helicopter speed: 110 kt.
        Assert.Equal([300, 1848, 2500, 1848, 500, 50, 0], w.Select(p => Math.Round(p.AltFt)));
        // The climb-out and the first descent point fly at 60 kt, the cruise points at 110 kt, and
        // the last two at 15 and 5 kt.
        Assert.Equal([60, 110, 110, 110, 60, 15, 5], w.Select(p => p.Kts));
        // The last point is on the ground with Agl set.
        Assert.True(w[^1].OnGround && w[^1].Agl);
        // The last point uses EGSS's own coordinates.
        Assert.Equal((51.885, 0.235), (w[^1].Lat, w[^1].Lon));
        // Resuming part-way leaves out the climb-out and the points already flown.
        Assert.Equal([1848, 500, 50, 0], TrafficManager.HeliWaypoints(f.Leg(0), 2, fromPad: false).Select(p => Math.Round(p.AltFt)));
    }

    /// <summary>
    /// Each sim error code maps to an outcome. A missing or non-AI aircraft fails, and outside the
    /// reality bubble waits. A refused helicopter fails while a refused aeroplane falls back to a
    /// runway start, and OBJECT_SCHEDULE counts as one of three tries.
    /// </summary>
    [Theory]
    [InlineData("OBJECT_CONTAINER", false, FlightState.Failed, "⚠ MSFS doesn't have this aircraft loaded")]
    [InlineData("OBJECT_AI", false, FlightState.Failed, "⚠ MSFS says this aircraft can't be used as AI traffic")]
    [InlineData("OBJECT_OUTSIDE_REALITY_BUBBLE", false, FlightState.Waiting, "Too far from you for MSFS to create it")]
    [InlineData("CREATE_OBJECT_FAILED", true, FlightState.Failed, "⚠ MSFS refused to create this helicopter")]
    [InlineData("CREATE_OBJECT_FAILED", false, FlightState.Waiting, "⚠ No parking spot big enough at EGLL: starts on the runway at 08:00")]
    [InlineData("OBJECT_SCHEDULE", false, FlightState.Waiting, "The sim didn't create it (OBJECT_SCHEDULE) (try 1 of 3)")]
    public void A_rejected_create_fails_waits_or_retries_by_what_the_sim_said(string code, bool helicopter, FlightState state, string note)
    {
        var f = new Flying();
        if (helicopter) f.Traffic.HelicopterTitles.Add("Airbus A320 Neo Asobo");
        f.At("07:41");
        var fi = f.Leg(0);
        // A rejection for a request id the manager never sent is ignored, so the flight stays
        // Spawning.
        f.Traffic.OnCreateRejected(f.Sim.LastRequest + 1, code);
        Assert.Equal(FlightState.Spawning, fi.State);

        f.Traffic.OnCreateRejected(f.Sim.LastRequest, code);
        Assert.Equal(state, fi.State);
        Assert.StartsWith(note, fi.Note);
        // Every outcome clears PendingRequest.
        Assert.Null(fi.PendingRequest);
    }

    [Fact]
    public void Without_a_parking_spot_an_aeroplane_starts_on_the_runway_at_its_departure_time()
    {
        var f = new Flying();
        f.At("07:41");
        f.Traffic.OnCreateRejected(f.Sim.LastRequest, "CREATE_OBJECT_FAILED");
        f.Sim.Take();
        f.At("07:50");
        // With the gate refused, nothing is sent before departure.
        Assert.Empty(f.Sim.Take());
        f.At("08:00");
        // At 08:00 the flight is created en route at fraction 0.00, which is the runway start.
        Assert.Equal(["CreateEnroute Airbus A320 Neo Asobo|G-ABCD|101|leg1|0.00"], f.Sim.Take());
        Assert.Equal("Spawning on the runway at EGLL…", f.Leg(0).Note);
        f.Traffic.OnObjectCreated(f.Sim.LastRequest, 3);
        f.At("08:01");
        Assert.StartsWith("Starting on the runway at EGLL", f.Leg(0).Note);
    }

    [Fact]
    public void An_unanswered_create_times_out_and_is_retried_a_minute_later_until_the_third_try_fails()
    {
        var f = new Flying();
        f.At("07:41");
        var fi = f.Leg(0);
        // On each try an answer is still awaited after 20 s, but by 21.5 s the request has timed
        // out and the flight waits. Nothing is sent 30 s later; a new create goes out once 61 s
        // have passed.
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            Assert.Single(f.Sim.Take());
            f.Seconds(20);
            f.At("07:42");
            Assert.Equal(FlightState.Spawning, fi.State);
            f.Seconds(1.5);
            f.At("07:42");
            if (attempt == 3) break;
            Assert.Equal(FlightState.Waiting, fi.State);
            Assert.Contains($"(try {attempt} of 3)", fi.Note);
            f.Seconds(30);
            f.At("07:43");
            Assert.Empty(f.Sim.Take());
            f.Seconds(31);
            f.At("07:43");
        }
        Assert.Equal(FlightState.Failed, fi.State);
        Assert.StartsWith("MSFS didn't create it after 3 tries", fi.Note);
        // Its late answer leaves an object that nobody owns, and it is removed.
        f.Traffic.OnObjectCreated(f.Sim.LastRequest, 44);
        // The failed flight no longer owns that request, so the late object is removed without
        // ever being tracked.
        Assert.Equal(["Remove 44"], f.Sim.Take());
    }

    [Fact]
    public void OnObjectRemoved_tells_an_arrival_a_turnaround_a_rejection_and_a_range_removal_apart()
    {
        // Removed after landing: a normal arrival.
        var f = new Flying();
        var fi = f.Spawn("07:41", 1);
        f.At("08:00");
        f.Traffic.OnObjectState(1, 51.3, -0.3, 3000, false, 220);
        f.Traffic.OnObjectState(1, 51.15, -0.19, 202, true, 30);
        // Removal after a ground report at EGKK counts as an arrival.
        f.Traffic.OnObjectRemoved(1);
        Assert.Equal(FlightState.Done, fi.State);
        Assert.StartsWith("Landed at EGKK (MSFS removed it", fi.Note);

        // Removed in range within 5 minutes of its flight plan: the sim rejected it.
        f = new Flying();
        fi = f.Spawn("07:41", 2);
        f.At("08:00");
        // Removed four minutes after departure while still in range, the flight counts as rejected
        // by the sim.
        f.Seconds(240);
        f.Traffic.OnObjectRemoved(2);
        Assert.Equal(FlightState.Failed, fi.State);
        Assert.StartsWith("MSFS deleted it as it started its flight", fi.Note);

        // Removed at the gate, out of its range: back in two minutes, failed at the third time.
        f = new Flying();
        fi = f.Spawn("07:41", 3);
        for (uint n = 1; n <= 3; n++)
        {
            // Adding 65/60 degrees of latitude puts the user about 65 nm north of Heathrow, out of
            // range, before each removal.
            f.At($"07:{42 + 2 * n}", Flying.AtHeathrow.With(lat: 51.47 + 65.0 / 60));
            f.Traffic.OnObjectRemoved(fi.ObjectId!.Value);
            if (n == 3) break;
            Assert.Equal((FlightState.Waiting, "Removed by the sim (too far from you). It comes back when you're in range."), (fi.State, fi.Note));
            f.At($"07:{43 + 2 * n}");
            Assert.Equal(FlightState.Waiting, fi.State);
            // Coming back takes more than two minutes. The flight is still Waiting at the next
            // minute and is recreated once 121 s have passed, each time with a new object id, 3 +
            // n.
            f.Seconds(121);
            f.At($"07:{43 + 2 * n}");
            f.Traffic.OnObjectCreated(f.Sim.LastRequest, 3 + n);
            Assert.Equal(FlightState.Parked, fi.State);
        }
        Assert.Equal(FlightState.Failed, fi.State);
        Assert.StartsWith("The sim keeps removing this aircraft", fi.Note);

        // A turned-around aircraft removed at the gate waits to be created again at its lead time.
        f = new Flying();
        f.Spawn("07:41", 5);
        f.At("08:00");
        f.Traffic.OnObjectState(5, 51.3, -0.3, 3000, false, 220);
        f.Traffic.OnObjectState(5, 51.15, -0.19, 202, true, 0);
        f.Seconds(61);
        f.At("08:50");
        f.Seconds(91);
        f.At("08:51");
        // After landing at EGKK and standing still, the next leg owns the parked aircraft by
        // 08:51.
        Assert.Equal(FlightState.Parked, f.Leg(1).State);
        f.Traffic.OnObjectRemoved(5);
        Assert.Equal(FlightState.Waiting, f.Leg(1).State);
        // The flight comes back at 09:40, 20 minutes before its 10:00 departure, and the landed
        // leg stays Done.
        Assert.StartsWith("MSFS removed it after its last flight (normal). Back at EGKK 09:40", f.Leg(1).Note);
        Assert.Equal(FlightState.Done, f.Leg(0).State);
    }

    [Fact]
    public void An_aircraft_well_past_its_arrival_time_is_removed_then_pruned_from_the_list()
    {
        var f = new Flying();
        var fi = f.Spawn("07:41", 1);
        f.At("08:00");
        // Arrival is due at 09:00. At 09:45 the aircraft is still left alone; at 09:46 it is
        // removed.
        f.At("09:45");
        Assert.Equal(FlightState.Departing, fi.State);
        f.Sim.Take();
        f.At("09:46");
        Assert.Equal((FlightState.Done, "Removed: well past its arrival time"), (fi.State, fi.Note));
        Assert.Equal(["Untrack 1", "Remove 1"], f.Sim.Take());

        // Listed for an hour more, then pruned and not made again.
        f.At("10:45");
        // It stays listed until 10:45 and is gone at 10:46, an hour after its removal. The check
        // on leg and cycle also catches any new instance made for that same flight.
        Assert.Contains(fi, f.Traffic.Instances);
        f.At("10:46");
        Assert.DoesNotContain(f.Traffic.Instances, i => i.Leg.Index == 0 && i.Cycle == fi.Cycle);
    }

    [Fact]
    public void Range_decides_where_aircraft_appear_and_a_parked_one_is_removed_once_you_are_well_away()
    {
        var f = new Flying();
        // 61/60 degrees north of Heathrow is 61 nm, just beyond the range at which aircraft
        // appear.
        var far = Flying.AtHeathrow.With(lat: 51.47 + 61.0 / 60);
        f.At("07:41", far);
        Assert.StartsWith("Out of range (61 nm)", f.Leg(0).Note);
        Assert.Empty(f.Sim.Take());

        var fi = f.Spawn("07:42", 1);
        // Once parked, the aircraft stays at 74 nm and is removed at 76 nm, so removal needs a
        // wider distance than creation.
        f.At("07:43", Flying.AtHeathrow.With(lat: 51.47 + 74.0 / 60));
        Assert.Equal(FlightState.Parked, fi.State);
        f.At("07:44", Flying.AtHeathrow.With(lat: 51.47 + 76.0 / 60));
        Assert.Equal((FlightState.Waiting, "Removed: you moved out of range"), (fi.State, fi.Note));
        Assert.Contains("Remove 1", f.Sim.Take());
    }

    [Fact]
    public void The_aircraft_limit_pausing_and_a_fatal_title_problem_hold_back_new_aircraft()
    {
        var two = Sample.Json([Sample.Schedule(), Sample.Schedule("G-EFGH", title: "Boeing 787-10 Asobo")]);
        // With MaxActive 1 the first schedule takes the only slot, and the second waits with the
        // limit in its note.
        var f = new Flying(two, new TrafficOptions { MaxActive = 1 });
        f.At("07:41");
        Assert.Single(f.Sim.Take());
        Assert.Equal("Waiting: 1 aircraft limit reached", f.Leg(0, schedule: 1).Note);

        f = new Flying(two);
        // With SpawningEnabled false nothing is created and every flight's note reads Paused.
        f.Traffic.SpawningEnabled = false;
        f.At("07:41");
        Assert.Equal(("Paused", "Paused"), (f.Leg(0).Note, f.Leg(0, schedule: 1).Note));
        Assert.Empty(f.Sim.Take());

        f = new Flying(two);
        // A problem flagged true fails the flight outright. One flagged false only prefixes the
        // note with a warning, and the aircraft is still created.
        f.Traffic.TitleProblems["Boeing 787-10 Asobo"] = ("not installed", true);
        f.Traffic.TitleProblems["Airbus A320 Neo Asobo"] = ("not found on disk", false);
        f.At("07:30");
        Assert.Equal("⚠ not found on disk · Appears at EGLL 07:40", f.Leg(0).Note);
        Assert.Equal((FlightState.Failed, "⚠ not installed"), (f.Leg(0, schedule: 1).State, f.Leg(0, schedule: 1).Note));
        f.At("07:41");
        Assert.Equal(["CreateParked Airbus A320 Neo Asobo|British|G-ABCD|EGLL"], f.Sim.Take());
    }

    [Fact]
    public void StartNow_moves_the_schedule_so_the_nearest_in_range_leg_leaves_in_three_minutes()
    {
        // G-FAR leaves Stansted first, but you are at Heathrow with a 30 nm range.
        var json = Sample.Json([Sample.Schedule(legs: [Sample.Leg(1, "EGLL", "EGKK", "09:00", 540, "10:00", 600)]),
            Sample.Schedule("G-FAR", legs: [Sample.Leg(1, "EGSS", "EGKK", "07:00", 420, "08:00", 480)])]);
        // RangeNm 30 leaves Stansted out of range, so G-FAR's earlier 07:00 leg is passed over.
        var f = new Flying(json, new TrafficOptions { RangeNm = 30 });
        f.At("05:00");
        // StartNow at 06:00 aims for 06:03, minute 363. Moving the 09:00 departure (minute 540)
        // there gives OffsetMinutes 540 − 363 = 177, and the existing instances are dropped.
        Assert.Equal("G-ABCD BA101 from EGLL", f.Traffic.StartNow(Flying.Day.AddHours(6), Flying.AtHeathrow));
        Assert.Equal(540 - 363, f.Traffic.OffsetMinutes);
        Assert.Empty(f.Traffic.Instances);

        f.At("06:00");
        var fi = f.Traffic.Instances.First(i => i.Registration == "G-ABCD");
        // At 06:00 the moved flight departs at 06:03, inside its 20-minute lead, so it is already
        // spawning.
        Assert.Equal((FlightState.Spawning, "Mon 06:03"), (fi.State, fi.DepartUtc));
    }

    [Fact]
    public void The_sim_clock_going_back_restarts_the_schedule()
    {
        var f = new Flying();
        f.Spawn("07:41", 1);
        f.At("07:50");
        // A step back from 07:50 to 07:46 leaves the parked aircraft alone. Going back to 07:30
        // removes it, resets the flight and logs the jump.
        f.At("07:46");
        Assert.Equal(FlightState.Parked, f.Leg(0).State);
        f.Sim.Take();
        f.At("07:30");
        Assert.Equal(["Untrack 1", "Remove 1"], f.Sim.Take());
        Assert.Equal(FlightState.Waiting, f.Leg(0).State);
        Assert.Contains(f.Log, l => l.StartsWith("Sim time moved back"));
    }

    [Fact]
    public void ForceSpawn_creates_a_flight_now_whatever_the_range_but_not_one_that_has_flown()
    {
        var f = new Flying();
        // Before any time is set there are no instances, and ForceSpawn refuses the hand-made one.
        Assert.False(f.Traffic.ForceSpawn(f.Traffic.Instances.FirstOrDefault() ?? NewInstance(f)));
        f.At("06:00", Flying.InScotland);
        var fi = f.Leg(0);
        // From Scotland, far out of range, ForceSpawn still creates the aircraft parked at once.
        Assert.True(f.Traffic.ForceSpawn(fi));
        Assert.Equal(["CreateParked Airbus A320 Neo Asobo|British|G-ABCD|EGLL"], f.Sim.Take());

        f.Traffic.CancelFlight(fi);
        // A cancelled flight is refused.
        Assert.False(f.Traffic.ForceSpawn(fi));

        // A missed flight comes back part-way along its leg, no later than 90% of the way.
        f.At("10:59", Flying.InScotland);
        var second = f.Leg(1);
        f.At("11:00", Flying.InScotland);
        // Leg 2 arrives at 11:00, so with the user out of range it becomes Missed at that minute.
        Assert.Equal(FlightState.Missed, second.State);
        f.Sim.Take();
        Assert.True(f.Traffic.ForceSpawn(second));
        // Forced after its arrival time, the flight starts en route at the 0.90 cap rather than at
        // the end of its leg.
        Assert.Equal(["CreateEnroute Airbus A320 Neo Asobo|G-ABCD|102|leg2|0.90"], f.Sim.Take());
    }

    /// <summary>
    /// Builds an instance the manager never made, with a 60-minute span, for the call made before
    /// any time is set.
    /// </summary>
    static FlightInstance NewInstance(Flying f)
    {
        var s = f.Traffic.Package!.Schedules[0];
        return new FlightInstance { Schedule = s, Leg = s.Legs[0], Cycle = 0, DepartAbs = 0, ArriveAbs = 60 };
    }

    [Fact]
    public void CancelFlight_removes_that_flight_only_and_it_is_not_made_again()
    {
        var f = new Flying();
        var fi = f.Spawn("07:41", 1);
        f.Sim.Take();
        Assert.True(f.Traffic.CancelFlight(fi));
        Assert.Equal(["Untrack 1", "Remove 1"], f.Sim.Take());
        f.At("07:42");
        // The cancelled instance is kept and marked Skipped, and a second cancel returns false.
        Assert.Equal((FlightState.Skipped, "Cancelled by you (this flight only)"), (f.Leg(0).State, f.Leg(0).Note));
        Assert.Same(fi, f.Leg(0));
        Assert.False(f.Traffic.CancelFlight(fi));
        // The next leg is unaffected by the cancel.
        Assert.Equal(FlightState.Waiting, f.Leg(1).State);
    }

    [Fact]
    public void RemoveSchedule_takes_the_aircraft_out_of_the_sim_and_the_package()
    {
        var f = new Flying(Sample.Json([Sample.Schedule(), Sample.Schedule("G-EFGH")]));
        f.Spawn("07:41", 1);
        var s = f.Traffic.Package!.Schedules[0];
        f.Sim.Take();
        Assert.True(f.Traffic.RemoveSchedule(s));
        // Removing a schedule sends Remove for its aircraft and drops it from Package and
        // Instances, and a second call finds nothing to remove.
        Assert.Contains("Remove 1", f.Sim.Take());
        Assert.Equal(["G-EFGH"], f.Traffic.Package!.Schedules.Select(x => x.Registration));
        Assert.All(f.Traffic.Instances, i => Assert.Equal("G-EFGH", i.Registration));
        Assert.False(f.Traffic.RemoveSchedule(s));
    }

    [Fact]
    public void SetPackage_keeps_the_flights_of_the_schedules_it_keeps_and_Unload_removes_them_all()
    {
        var f = new Flying(Sample.Json([Sample.Schedule(), Sample.Schedule("G-EFGH")]));
        var kept = f.Spawn("07:41", 1);
        var dropped = f.Leg(0, schedule: 1);
        // The second schedule's create is answered by hand, so it owns object 2 when the package
        // changes.
        f.Traffic.OnObjectCreated(dropped.PendingRequest!.Value, 2);
        f.Sim.Take();
        var pkg = f.Traffic.Package!;

        // The new package keeps the first schedule, drops the second and merges in G-NEW from
        // another package.
        f.Traffic.SetPackage(TrafficPackage.Merge([pkg.Without(pkg.Schedules[1]), Flying.Package(Sample.Json([Sample.Schedule("G-NEW")]), "other")]));

        // Only the dropped schedule's aircraft is removed. The kept flight keeps the same instance
        // and object id 1.
        Assert.Equal(["Untrack 2", "Remove 2"], f.Sim.Take());
        Assert.Equal((FlightState.Parked, 1u), (kept.State, kept.ObjectId));
        Assert.DoesNotContain(dropped, f.Traffic.Instances);
        f.At("07:42");
        Assert.Contains(kept, f.Traffic.Instances);
        // At the next tick G-NEW is due and starts spawning.
        Assert.Contains(f.Traffic.Instances, i => i.Registration == "G-NEW" && i.State == FlightState.Spawning);

        // With no package left, everything goes.
        f.Sim.Take();
        // Unload removes every aircraft and clears both Instances and Package, and later ticks
        // create nothing.
        f.Traffic.Unload();
        Assert.Equal(["Untrack 1", "Remove 1"], f.Sim.Take());
        Assert.Equal((0, null), (f.Traffic.Instances.Count, f.Traffic.Package));
        f.At("07:43");
        Assert.Empty(f.Traffic.Instances);
    }

    [Fact]
    public void SimLost_starts_each_aircraft_over_without_asking_the_sim()
    {
        var f = new Flying();
        var fi = f.Spawn("07:41", 1);
        f.At("07:45");
        f.Traffic.CancelFlight(f.Leg(1));
        f.Sim.Take();
        // SimLost sends nothing. It resets each live flight to Waiting with the reason as its
        // note, leaves Skipped flights alone and clears NowMinutes; the next tick creates again.
        f.Traffic.SimLost("MSFS disconnected");
        Assert.Empty(f.Sim.Take());
        Assert.Equal((FlightState.Waiting, "MSFS disconnected", null), (fi.State, fi.Note, fi.ObjectId));
        Assert.Equal(FlightState.Skipped, f.Leg(1).State);
        Assert.Null(f.Traffic.NowMinutes);
        f.At("07:46");
        Assert.Single(f.Sim.Take());
    }

    [Fact]
    public void Roll_flies_about_its_percentage_of_days_and_gives_the_same_answer_every_time()
    {
        var s = Flying.Package(Sample.Json([Sample.Schedule(percent: 30)])).Schedules[0];
        // 30% over 2000 cycles should give about 600 flying days, and 540–660 allows 60 either
        // way. A second pass must agree cycle by cycle.
        var flies = Enumerable.Range(0, 2000).Select(c => TrafficManager.Roll(s, c)).ToList();
        Assert.InRange(flies.Count(x => x), 540, 660);
        Assert.Equal(flies, Enumerable.Range(0, 2000).Select(c => TrafficManager.Roll(s, c)));
        var never = Flying.Package(Sample.Json([Sample.Schedule(percent: 0)])).Schedules[0];
        // At 0% a schedule never flies, and its flight is Skipped with the chance in its note.
        Assert.DoesNotContain(Enumerable.Range(0, 100), c => TrafficManager.Roll(never, c));

        var f = new Flying(Sample.Json([Sample.Schedule(percent: 0)]));
        f.At("07:41");
        Assert.Equal((FlightState.Skipped, "Not flying this time (0% chance)"), (f.Leg(0).State, f.Leg(0).Note));
        Assert.Empty(f.Sim.Take());
    }

    [Fact]
    public void OnObjectAtc_shows_the_airline_callsign_or_else_the_atc_id()
    {
        var f = new Flying();
        var fi = f.Spawn("07:41", 1);
        // The trimmed airline is joined with the flight number. A flight number of "0" falls back
        // to the ATC id, and a report for unknown object 2 changes nothing.
        f.Traffic.OnObjectAtc(1, " Speedbird ", "101", "GABCD");
        Assert.Equal("Speedbird 101", fi.AtcCallsign);
        f.Traffic.OnObjectAtc(1, "Speedbird", "0", "GABCD");
        Assert.Equal("GABCD", fi.AtcCallsign);
        f.Traffic.OnObjectAtc(2, "Other", "1", "X");
        Assert.Equal("GABCD", fi.AtcCallsign);
    }
}

static class GeoPointExtensions
{
    /// <summary>
    /// Keeps the longitude and replaces the latitude. With lat + nm/60 the tests place the user
    /// that many nm north.
    /// </summary>
    public static GeoPoint With(this GeoPoint p, double lat) => new(lat, p.Lon);
}
