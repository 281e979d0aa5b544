using System.Text.Json;

namespace SimpleFlightTraffic.Core.Tests;

/// <summary>A recording ISimBridge: each call becomes a line, and creates hand out request ids 101, 102, …</summary>
public sealed class FakeSim : ISimBridge
{
    readonly List<string> _calls = [];
    public uint LastRequest { get; private set; } = 100;
    public List<AiWaypoint> Waypoints { get; private set; } = [];

    /// <summary>The calls since the last look.</summary>
    public List<string> Take()
    {
        var calls = _calls.ToList();
        _calls.Clear();
        return calls;
    }

    uint Request(string call)
    {
        _calls.Add(call);
        return ++LastRequest;
    }

    public uint CreateParked(string title, string livery, string tailNumber, string airportIcao) =>
        Request($"CreateParked {title}|{livery}|{tailNumber}|{airportIcao}");
    public uint CreateEnroute(string title, string livery, string tailNumber, int flightNumber, string planPathNoExt, double planPosition) =>
        Request($"CreateEnroute {title}|{tailNumber}|{flightNumber}|{Path.GetFileName(planPathNoExt)}|{planPosition:0.00}");
    public uint CreateNonAtc(string title, string livery, string tailNumber, GeoPoint position, double altitudeFt, double headingDeg, bool onGround, double airspeedKts) =>
        Request($"CreateNonAtc {title}|{altitudeFt:0} ft|{(onGround ? "ground" : "air")}|{airspeedKts:0} kt");
    public void SetFlightPlan(uint objectId, string planPathNoExt) => _calls.Add($"SetFlightPlan {objectId} {Path.GetFileName(planPathNoExt)}");
    public void SetWaypoints(uint objectId, IReadOnlyList<AiWaypoint> waypoints)
    {
        _calls.Add($"SetWaypoints {objectId} ({waypoints.Count})");
        Waypoints = waypoints.ToList();
    }
    public void StartEngines(uint objectId) => _calls.Add($"StartEngines {objectId}");
    public void SetAtcIdentity(uint objectId, string airline, string flightNumber) => _calls.Add($"SetAtcIdentity {objectId} {airline} {flightNumber}");
    public void Remove(uint objectId) => _calls.Add($"Remove {objectId}");
    public void Track(uint objectId) => _calls.Add($"Track {objectId}");
    public void Untrack(uint objectId) => _calls.Add($"Untrack {objectId}");
}

/// <summary>A traffic manager over the recording bridge, with a sim day and a wall clock the test moves.</summary>
public sealed class Flying
{
    public static readonly DateTime Day = new(2024, 6, 3, 0, 0, 0, DateTimeKind.Utc);
    public static readonly GeoPoint AtHeathrow = new(51.4700, -0.4543);
    public static readonly GeoPoint AtGatwick = new(51.1481, -0.1903);
    public static readonly GeoPoint InScotland = new(55.95, -3.37);

    public FakeSim Sim { get; } = new();
    public TrafficManager Traffic { get; }
    public List<string> Log { get; } = [];
    public DateTime Wall { get; set; } = new(2030, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    public Flying(string? json = null, TrafficOptions? options = null)
    {
        Traffic = new TrafficManager(Sim, options ?? new TrafficOptions(), Log.Add, () => Wall);
        Traffic.Load(Package(json ?? Sample.Json()));
    }

    /// <summary>A package from schedule.json text, plan files not required.</summary>
    public static TrafficPackage Package(string json, string folder = "pkg") =>
        ScheduleLoader.Resolve(JsonSerializer.Deserialize<ScheduleFile>(json)!, Path.GetFullPath(folder), requirePlanFiles: false);

    /// <summary>An Update at this sim time of the test day ("HH:mm", or "+1 HH:mm" for the next day).</summary>
    public void At(string time, GeoPoint? user = null)
    {
        var day = time.StartsWith("+1 ") ? Day.AddDays(1) : Day;
        Traffic.Update(day + TimeSpan.Parse(time.Replace("+1 ", "")), user ?? AtHeathrow);
    }

    public void Seconds(double s) => Wall = Wall.AddSeconds(s);

    /// <summary>The instance of a leg (0-based) of a schedule on the test day or a later one.</summary>
    public FlightInstance Leg(int leg, int schedule = 0, int day = 0) =>
        Traffic.Instances.Single(i => i.Schedule.Index == schedule && i.Leg.Index == leg
            && i.Cycle == (long)(SimClock.ToMinutes(Day) / 1440) + day);

    /// <summary>Creates a leg's aircraft: an Update at its lead time, then the sim's answer with this object id.</summary>
    public FlightInstance Spawn(string at, uint objectId, int leg = 0, int schedule = 0, GeoPoint? user = null)
    {
        At(at, user);
        var fi = Leg(leg, schedule);
        Assert.Equal(FlightState.Spawning, fi.State);
        Traffic.OnObjectCreated(fi.PendingRequest!.Value, objectId);
        return fi;
    }
}
