/*
 * Wraps one SimConnect session so the rest of the app can read the user's sim time and position,
 * spawn and steer AI aircraft, and follow their positions. TryConnect creates the session and
 * hooks its callbacks; OnOpen then registers the data layouts, starts the per-second user feed and
 * subscribes to flight start and stop. Incoming messages are pumped by ReceiveMessage and turned
 * into the public events. The flight state is rebuilt from SimStart, SimStop and the polled Sim
 * state, and Tick must be called periodically to confirm a stop. Close resets all connection
 * state, so TryConnect can start over.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.FlightSimulator.SimConnect;
using SimpleFlightTraffic.Core;

namespace SimpleFlightTraffic;

/// <summary>
/// The single SimConnect connection.
///
/// Requests, definitions and events each have their own enum.
/// Tracking requests run from 10000 upward and action requests from 1000000 up.
/// </summary>
public sealed partial class SimConnectBridge : ISimBridge, IDisposable
{
    /// <summary>
    /// SimConnect posts this window message (WM_USER + 2, which is 1026) to the window given to
    /// TryConnect; the host's window procedure should call ReceiveMessage when it sees it.
    /// </summary>
    public const int WM_USER_SIMCONNECT = 0x0400 + 2;

    private enum Def : uint { User = 1, Ai = 2 }
    /// <summary>
    /// These values stay below TrackBase, so OnData can tell the user feed apart from AI tracking
    /// replies by id range alone.
    /// </summary>
    private enum Req : uint { User = 1, SimState = 2 }
    private enum Evt : uint { ObjectRemoved = 1, SimStart = 2, SimStop = 3 }

    // Tracking requests use 10000 upward, action requests 1000000 upward, so the two
    // can never collide.
    private const uint TrackBase = 10000;
    private const uint ActionBase = 1_000_000;
    /// <summary>
    /// This counter is never reset, not even by Close, so each action gets a new id for the life of
    /// the object.
    /// </summary>
    private uint _nextAction = ActionBase;
    private uint _nextTrack = TrackBase;
    /// <summary>
    /// Maps a sim object id to its tracking request id. Track uses it to stay idempotent, and
    /// Untrack uses it to stop the very same request.
    /// </summary>
    private readonly Dictionary<uint, uint> _trackReqByObject = new();

    private SimConnect? _sc;
    /// <summary>
    /// Constructing the session is not enough; the open message must also have arrived, since it
    /// sets Opened.
    /// </summary>
    public bool IsConnected => _sc != null && Opened;
    public bool Opened { get; private set; }
    public string SimName { get; private set; }

    // A SimStop is only confirmed once it has stood for StopConfirmSeconds;
    // until then InFlight reads false.
    private bool _inFlight;
    private DateTime _inFlightSince = DateTime.MinValue;
    private const double SettleSeconds = 20;
    private const double StopConfirmSeconds = 15;
    private DateTime? _stoppedAt;

    /// <summary>
    /// While a SimStop is still waiting in _stoppedAt, this reads false even though _inFlight is
    /// still true.
    /// </summary>
    public bool InFlight => _inFlight && _stoppedAt == null;
    /// <summary>
    /// For example, if the flight counts as started at 12:00:00 UTC, Ready turns true at 12:00:20,
    /// provided no stop is pending.
    /// </summary>
    public bool Ready => InFlight && (DateTime.UtcNow - _inFlightSince).TotalSeconds >= SettleSeconds;

    /// <summary>
    /// Pack=1 with sequential layout must match OnOpen's AddToDataDefinition calls in order and
    /// type: five FLOAT64 values, so 40 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct UserData
    {
        public double ZuluTime;       // seconds since midnight Zulu
        public double ZuluDayOfYear;
        public double ZuluYear;
        public double Latitude;
        public double Longitude;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct AiData
    {
        public double Latitude;
        public double Longitude;
        public double AltitudeFt;
        /// <summary>
        /// This is a double because the definition asks for FLOAT64 with unit "bool", which yields
        /// 1.0 or 0.0.
        /// </summary>
        public double OnGround;
        public double GroundSpeedKts;
    }

    public event Action? Connected;
    public event Action? Disconnected;
    public event Action<UserData>? UserUpdated;
    /// <summary>
    /// The request id here is the one returned by CreateParked or CreateEnroute, so callers can
    /// match a spawn to its aircraft.
    /// </summary>
    public event Action<uint, uint>? ObjectCreated;      // request id -> sim object id
    public event Action<uint>? ObjectRemoved;
    public event Action<uint, AiData>? AiUpdated;
    public event Action<string>? Log;
    public event Action? FlightEnded;                    // SimStop
    public event Action? FlightStarted;                  // SimStart

    // ------------------------------------------------------------------

    /// <summary>Returns false if the simulator isn't there yet; call again later.</summary>
    public bool TryConnect(IntPtr hwnd)
    {
        // Returning early when a session exists also keeps the handlers below from being attached
        // twice.
        if (_sc != null) return true;
        try
        {
            // The constructor throws a COMException when no simulator is running, which is mapped
            // to a false result.
            _sc = new SimConnect("Simple Flight Traffic", hwnd, WM_USER_SIMCONNECT, null, 0);
        }
        catch (COMException)
        {
            _sc = null;
            return false;
        }

        _sc.OnRecvOpen += (s, d) => OnOpen(d);
        _sc.OnRecvQuit += (_, _) => { Log?.Invoke("Simulator closed."); Close(); };
        _sc.OnRecvException += (_, d) => OnException(d);
        _sc.OnRecvSimobjectData += (_, d) => OnData(d);
        _sc.OnRecvAssignedObjectId += (_, d) => ObjectCreated?.Invoke(d.dwRequestID, d.dwObjectID);
        _sc.OnRecvSystemState += (_, d) =>
        {
            // The "Sim" state reports 1 while a flight is loaded.
            if (d.dwRequestID == (uint)Req.SimState) SetInFlight(d.dwInteger == 1);
        };
        _sc.OnRecvEvent += (_, d) =>
        {
            if (d.uEventID == (uint)Evt.SimStart) SetInFlight(true);
            else if (d.uEventID == (uint)Evt.SimStop) SetInFlight(false);
        };
        _sc.OnRecvEventObjectAddremove += (_, d) =>
        {
            // dwData holds the removed object's id.
            if (d.uEventID == (uint)Evt.ObjectRemoved) ObjectRemoved?.Invoke(d.dwData);
        };
        return true;
    }

    private void OnOpen(SIMCONNECT_RECV_OPEN d)
    {
        var sc = _sc!;
        SimName = d.szApplicationName;
        Opened = true;

        // Sim time and our own position are only read, never written.
        sc.AddToDataDefinition(Def.User, "ZULU TIME", "seconds", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
        sc.AddToDataDefinition(Def.User, "ZULU DAY OF YEAR", "number", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
        sc.AddToDataDefinition(Def.User, "ZULU YEAR", "number", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
        sc.AddToDataDefinition(Def.User, "PLANE LATITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
        sc.AddToDataDefinition(Def.User, "PLANE LONGITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
        sc.RegisterDataDefineStruct<UserData>(Def.User);

        sc.AddToDataDefinition(Def.Ai, "PLANE LATITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
        sc.AddToDataDefinition(Def.Ai, "PLANE LONGITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
        sc.AddToDataDefinition(Def.Ai, "PLANE ALTITUDE", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
        sc.AddToDataDefinition(Def.Ai, "SIM ON GROUND", "bool", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
        sc.AddToDataDefinition(Def.Ai, "GROUND VELOCITY", "knots", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
        sc.RegisterDataDefineStruct<AiData>(Def.Ai);

        sc.RequestDataOnSimObject(Req.User, Def.User, SimConnect.SIMCONNECT_OBJECT_ID_USER,
            SIMCONNECT_PERIOD.SECOND, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);

        sc.SubscribeToSystemEvent(Evt.ObjectRemoved, "ObjectRemoved");
        sc.SubscribeToSystemEvent(Evt.SimStart, "SimStart");
        sc.SubscribeToSystemEvent(Evt.SimStop, "SimStop");
        // Asking for the current state catches a flight that was already running before the
        // subscriptions took effect.
        sc.RequestSystemState(Req.SimState, "Sim");

        Log?.Invoke($"Connected to {SimName}.");
        Connected?.Invoke();
    }

    /// <summary>
    /// Confirms a pending SimStop once it has stood for StopConfirmSeconds
    /// and then reports the flight as ended.
    /// </summary>
    public void Tick()
    {
        // For example, a SimStop at 12:00:00 is confirmed by the first Tick at or after 12:00:15.
        // Clearing _stoppedAt means FlightEnded fires only once per stop.
        if (_stoppedAt is { } at && (DateTime.UtcNow - at).TotalSeconds >= StopConfirmSeconds)
        {
            _stoppedAt = null;
            _inFlight = false;
            Log?.Invoke("Back in the menu: the sim cleared its AI traffic.");
            FlightEnded?.Invoke();
        }
    }

    private void OnData(SIMCONNECT_RECV_SIMOBJECT_DATA d)
    {
        // dwData[0] is the struct registered for the matching definition. Ids outside both ranges
        // are ignored.
        if (d.dwRequestID == (uint)Req.User)
            UserUpdated?.Invoke((UserData)d.dwData[0]);
        else if (d.dwRequestID >= TrackBase && d.dwRequestID < ActionBase)
            AiUpdated?.Invoke(d.dwObjectID, (AiData)d.dwData[0]);
    }

    private void OnException(SIMCONNECT_RECV_EXCEPTION d)
    {
        var ex = (SIMCONNECT_EXCEPTION)d.dwException;

        // Unrecognized ids are not reported.
        if (ex == SIMCONNECT_EXCEPTION.UNRECOGNIZED_ID) return;

        string hint = ex switch
        {
            SIMCONNECT_EXCEPTION.CREATE_OBJECT_FAILED =>
                " The sim couldn't create an aircraft: check its title is installed and AI-capable, and that the airport has free parking.",
            SIMCONNECT_EXCEPTION.OBJECT_OUTSIDE_REALITY_BUBBLE =>
                " The sim only creates AI aircraft in the area around you. That flight was too far away; fly closer or lower the Range slider.",
            SIMCONNECT_EXCEPTION.OBJECT_AI or SIMCONNECT_EXCEPTION.OBJECT_ATC =>
                " The sim couldn't set up an AI aircraft. This can happen while a flight is still loading; the app retries automatically.",
            SIMCONNECT_EXCEPTION.OBJECT_CONTAINER =>
                " The sim couldn't find an aircraft with that title. Check it matches the title= line in the aircraft.cfg exactly.",
            SIMCONNECT_EXCEPTION.LOAD_FLIGHTPLAN_FAILED =>
                " The sim couldn't read a flight plan file. Re-export the package and open the new zip.",
            _ => "",
        };
        // Each hint begins with a space so it reads as a second sentence; unknown codes add
        // nothing.
        Log?.Invoke($"SimConnect reported {ex}.{hint}");
    }

    public void ReceiveMessage()
    {
        // This does nothing while disconnected. A COMException here is treated as a dropped
        // session.
        try { _sc?.ReceiveMessage(); }
        catch (COMException)
        {
            Log?.Invoke("Lost the connection to the simulator.");
            Close();
        }
    }

    public void Close()
    {
        // This is captured before clearing, so a repeated Close does not raise Disconnected again.
        var wasConnected = _sc != null;
        try { _sc?.Dispose(); } catch { }
        _sc = null;
        Opened = false;
        _inFlight = false;
        _stoppedAt = null;
        // Tracking ids belong to the old session, so the map is emptied; _nextTrack simply
        // continues.
        _trackReqByObject.Clear();
        if (wasConnected) Disconnected?.Invoke();
    }

    public void Dispose() => Close();

    // ------------------------------------------------------------------
    // AI traffic

    private uint NextAction() => _nextAction++;

    /// <summary>
    /// The request id is returned even when Guard skipped the call because there is no session.
    /// </summary>
    public uint CreateParked(string title, string tailNumber, string airportIcao)
    {
        var req = NextAction();
        Guard(() => _sc!.AICreateParkedATCAircraft(title, Tail(tailNumber), airportIcao, (Req)req));
        return req;
    }

    public uint CreateEnroute(string title, string tailNumber, int flightNumber,
                              string planPathNoExt, double planPosition)
    {
        var req = NextAction();
        // The arguments are the title, the truncated tail number, the flight number, the plan path
        // without extension, the plan position, false, and the request id.
        Guard(() => _sc!.AICreateEnrouteATCAircraft(
            title, Tail(tailNumber), flightNumber, planPathNoExt, planPosition,
            false, (Req)req));
        return req;
    }

    /// <summary>
    /// This uses a fresh action id that is not returned, so its reply cannot be matched by the
    /// caller.
    /// </summary>
    public void SetFlightPlan(uint objectId, string planPathNoExt)
        => Guard(() => _sc!.AISetAircraftFlightPlan(objectId, planPathNoExt, (Req)NextAction()));

    public void Remove(uint objectId)
        => Guard(() => _sc!.AIRemoveObject(objectId, (Req)NextAction()));

    public void Track(uint objectId)
    {
        if (_trackReqByObject.ContainsKey(objectId)) return;
        // For example, the first tracked object gets 10000 and the next gets 10001. After 999999,
        // numbering wraps back to 10000.
        var req = _nextTrack++;
        if (_nextTrack >= ActionBase) _nextTrack = TrackBase;
        // The mapping is stored even if Guard skips or the call fails, so a later Track for the
        // same object returns early.
        _trackReqByObject[objectId] = req;
        Guard(() => _sc!.RequestDataOnSimObject((Req)req, Def.Ai, objectId,
            SIMCONNECT_PERIOD.SECOND, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0));
    }

    public void Untrack(uint objectId)
    {
        if (!_trackReqByObject.Remove(objectId, out var req)) return;
        // Reissuing the same request id with PERIOD.NEVER stops the per-second AI updates for that
        // object.
        Guard(() => _sc!.RequestDataOnSimObject((Req)req, Def.Ai, objectId,
            SIMCONNECT_PERIOD.NEVER, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0));
    }

    /// <summary>
    /// Keeps the first 12 characters; for example, "N12345ABCDEFGH" becomes "N12345ABCDEF".
    /// </summary>
    private static string Tail(string s) => s.Length <= 12 ? s : s[..12];

    /// <summary>
    /// Skips the call when disconnected and turns a COMException into a log line; any other
    /// exception still propagates.
    /// </summary>
    private void Guard(Action call)
    {
        if (_sc == null) return;
        try { call(); }
        catch (COMException ex) { Log?.Invoke($"SimConnect call failed: {ex.Message}"); }
    }
}
