  /*
   * Drives AI traffic in the simulator through one SimConnect client tied to a window handle:
   * TryConnect creates the client, then the host calls ReceiveMessage for each posted SimConnect
   * message, which runs the handlers below synchronously. The open message triggers OnOpen, which
   * registers every data definition and subscription, so no other call works until Opened is true.
   * Request ids are split into ranges: fixed ids below 10,000, per-object tracking ids from 10,000
   * up to 999,999, create and action ids from 1,000,000 on, and ATC reads from 3,000,000,000 on.
   * OnData routes replies by those ranges. Create calls record pending requests in _openCreates,
   * which assigned-id and exception messages then resolve, and the host must call Tick regularly
   * for FlightEnded to fire.
   */
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Reflection;
  using System.Runtime.InteropServices;
  using Microsoft.FlightSimulator.SimConnect;
  using SimpleFlightTraffic.Core;
  using SimConnectClient = Microsoft.FlightSimulator.SimConnect.SimConnect;
  
  namespace SimpleFlightTraffic;
  
  /// <summary>
  /// Talks to MSFS over SimConnect. Runs on the window's message loop: <see cref="TryConnect" /> asks Windows to
  /// post SimConnect's messages to it, and the app routes those posts back into <see cref="ReceiveMessage" />.
  /// </summary>
  public sealed partial class SimConnectBridge : ISimBridge, IDisposable
  {
      /// <summary>
      /// Message id handed to the SimConnect constructor; the host's window procedure must call
      /// ReceiveMessage whenever it sees this id, or no handler ever runs.
      /// </summary>
      public const int WM_USER_SIMCONNECT = 0x0402;
  
      /// <summary>
      /// Data definition ids registered in OnOpen; each one except Waypoints is bound to the struct
      /// of the same shape below, and Waypoints is written as an array of SIMCONNECT_DATA_WAYPOINT
      /// instead.
      /// </summary>
      private enum Def : uint
      {
          User = 1,
          Ai = 2,
          AtcAirline = 3,
          AtcFlight = 4,
          AtcRead = 5,
          Waypoints = 6
      }
  
      /// <summary>
      /// Fixed request ids; they stay below TrackBase so OnData never mistakes them for tracking
      /// replies.
      /// </summary>
      private enum Req : uint
      {
          User = 1,
          SimState = 2,
          SimList = 3,
          SimListHeli = 4
      }
  
      /// <summary>
      /// Client event ids: the first three are subscribed as system events, while EngineAutoStart
      /// is mapped to a sim event and sent to single AI objects.
      /// </summary>
      private enum Evt : uint
      {
          ObjectRemoved = 1,
          SimStart = 2,
          SimStop = 3,
          EngineAutoStart = 4
      }
  
      /// <summary>
      /// Passed where SimConnect expects a group id; with GROUPID_IS_PRIORITY set, the sim reads
      /// the value as a priority instead.
      /// </summary>
      private enum Priority : uint
      {
          Highest = 1
      }
  
      private SimConnectClient? _sc;
      /// <summary>
      /// One counter shared by create, flight-plan and remove requests; it only ever increases,
      /// even across reconnects.
      /// </summary>
      private uint _nextAction = ActionBase;
      /// <summary>
      /// Cycles through [TrackBase, ActionBase) so tracking ids never collide with action ids.
      /// </summary>
      private uint _nextTrack = TrackBase;
      private const uint TrackBase = 10_000;
      private const uint ActionBase = 1_000_000;
      /// <summary>
      /// ATC read ids start here; AtcReq folds any object id into 3,000,000,000 to 3,999,999,999,
      /// which still fits in a uint.
      /// </summary>
      private const uint AtcReadBase = 3_000_000_000;
      /// <summary>
      /// Maps an object id to its tracking request id, so Track can skip duplicates and Untrack can
      /// stop that same request.
      /// </summary>
      private readonly Dictionary<uint, uint> _trackReqByObject = new();
      /// <summary>
      /// Ready measures SettleSeconds from this moment.
      /// </summary>
      private DateTime _inFlightSince = DateTime.MinValue;
      private const double SettleSeconds = 20.0;
  
      /// <summary>
      /// Field order and count must match the five Def.User AddToDataDefinition calls in OnOpen;
      /// with Pack = 1 and all FLOAT64 values, any reorder would put values into the wrong fields.
      /// </summary>
      [StructLayout(LayoutKind.Sequential, Pack = 1)]
      public struct UserData
      {
          public double ZuluTime;
          public double ZuluDayOfYear;
          public double ZuluYear;
          public double Latitude;
          public double Longitude;
      }
  
      /// <summary>
      /// Matches the six Def.Ai definitions in order; OnGround and Engine1Running are booleans
      /// delivered as doubles, 0 or 1.
      /// </summary>
      [StructLayout(LayoutKind.Sequential, Pack = 1)]
      public struct AiData
      {
          public double Latitude;
          public double Longitude;
          public double AltitudeFt;
          public double OnGround;
          public double GroundSpeedKts;
          public double Engine1Running;
      }
  
      /// <summary>
      /// Sized to the STRING64 field; SetAtcIdentity cuts names to 63 characters so the text fits
      /// with its terminating null.
      /// </summary>
      [StructLayout(LayoutKind.Sequential, Pack = 1)]
      public struct AtcAirlineData
      {
          [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
          public string Value;
      }
  
      /// <summary>
      /// Sized to the STRING8 field; SetAtcIdentity keeps at most the last 7 characters of the
      /// flight number.
      /// </summary>
      [StructLayout(LayoutKind.Sequential, Pack = 1)]
      public struct AtcFlightData
      {
          [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
          public string Value;
      }
  
      /// <summary>
      /// The three fixed buffers, 64, 8 and 32 characters, follow the STRING64, STRING8, STRING32
      /// order of Def.AtcRead exactly.
      /// </summary>
      [StructLayout(LayoutKind.Sequential, Pack = 1)]
      public struct AtcReadData
      {
          [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
          public string Airline;
          [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
          public string FlightNumber;
          [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
          public string AtcId;
      }
  
      public event Action? Connected;
      public event Action? Disconnected;
      public event Action<UserData>? UserUpdated;
      /// <summary>
      /// Carries the request id that a Create method returned, paired with the object id the sim
      /// assigned.
      /// </summary>
      public event Action<uint, uint>? ObjectCreated;
      /// <summary>
      /// Carries the create request id and the SimConnect exception name that OnException matched
      /// to it.
      /// </summary>
      public event Action<uint, string>? CreateRejected;
      public event Action<uint>? ObjectRemoved;
      /// <summary>
      /// Fires about once per second for each tracked object.
      /// </summary>
      public event Action<uint, AiData>? AiUpdated;
      /// <summary>
      /// Sent at most once per second, and only when one of the ATC strings has changed.
      /// </summary>
      public event Action<uint, AtcReadData>? AtcRead;
      public event Action<string>? Log;
      public event Action? FlightEnded;
      public event Action? FlightStarted;
      /// <summary>
      /// Carries the finished aircraft list followed by any finished helicopter list.
      /// </summary>
      public event Action<List<(string Title, string Livery)>>? SimAircraftListed;
  
      /// <summary>
      /// Between TryConnect and the open message, _sc exists but Opened is still false, so this
      /// reads false.
      /// </summary>
      public bool IsConnected => _sc is not null && Opened;
  
      public bool Opened { get; private set; }
  
      /// <summary>Name the simulator reports when the connection opens (for example "Microsoft Flight Simulator 2024").</summary>
      public string SimName { get; private set; }

      /// <summary>True if the connected sim is MSFS 2024 or newer.</summary>
      public bool Is2024 { get; private set; }

      /// <summary>
      /// Empty string while disconnected.
      /// </summary>
      public string SimLabel => IsConnected ? (Is2024 ? "MSFS 2024" : "MSFS 2020") : "";

      /// <summary>
      /// True while the sim reports it's running (in Free Flight or Live). This is the gate for creating
      /// AI aircraft; creating them while the sim is still loading or showing its start screen crashes it.
      /// </summary>
      public bool InFlight
      {
          // While a stop is waiting for confirmation (_stoppedAt set), this already reads false
          // even though _inFlight stays true until Tick confirms the stop.
          get
          {
              if (!_inFlight)
                  return false;
              return _stoppedAt is null;
          }
      }

      /// <summary>
      /// Ready only after InFlight has held for 20 seconds: 5 seconds in gives 5 &lt; 20, so false;
      /// at 20 seconds it turns true.
      /// </summary>
      public bool Ready => InFlight && (DateTime.UtcNow - _inFlightSince).TotalSeconds >= SettleSeconds;

      /// <summary>True when the SimConnect library exposes AICreateParkedATCAircraft_EX1 (liveries).</summary>
      public bool Has2024Api => _parkedEx1 is not null;

      /// <summary>
      /// The 2024-only methods found by Hook2024Api; each stays null when the loaded SimConnect
      /// assembly lacks it, and the matching Create method then uses the 2020 call.
      /// </summary>
      private MethodInfo? _parkedEx1;
      private MethodInfo? _enrouteEx1;
      private MethodInfo? _nonAtcEx1;
      private MethodInfo? _enumerate;
      /// <summary>
      /// Collects aircraft entries across the numbered reply parts; the completed list is copied
      /// into _simAircraft.
      /// </summary>
      private readonly List<(string Title, string Livery)> _simList = new();

      private readonly List<(string Title, string Livery)> _simAircraft = new();
      /// <summary>
      /// _simHeli collects helicopter parts, and _simHeliAll holds the last completed helicopter
      /// list.
      /// </summary>
      private readonly List<(string Title, string Livery)> _simHeli = new();
      private readonly List<(string Title, string Livery)> _simHeliAll = new();
      public HashSet<string> SimHelicopterTitles { get; } = new(StringComparer.OrdinalIgnoreCase);
      /// <summary>
      /// SimAircraftListed fires only once the aircraft list is complete, never on a helicopter
      /// list alone.
      /// </summary>
      private bool _simAircraftDone;

      /// <summary>
      /// Returns true at once if a client already exists, even one not yet open. The SimConnect
      /// constructor throws COMException when it can't reach a simulator, so false means the caller
      /// may try again later.
      /// </summary>
      public bool TryConnect(nint hwnd)
      {
          if (_sc is not null)
              return true;
          try
          {
              _sc = new SimConnectClient("Simple Flight Traffic", hwnd, WM_USER_SIMCONNECT, null, 0);
          }
          catch (COMException)
          {
              _sc = null;
              return false;
          }
  
          // Handlers run only inside ReceiveMessage on the caller's thread, so attaching them
          // after construction misses no message.
          _sc.OnRecvOpen += (_, d) => OnOpen(d);
          _sc.OnRecvQuit += (_, _) =>
          {
              Log?.Invoke("Simulator closed.");
              Close();
          };
          _sc.OnRecvException += (_, d) => OnException(d);
          _sc.OnRecvSimobjectData += (_, d) => OnData(d);
          _sc.OnRecvAssignedObjectId += (_, d) =>
          {
              // Dropping the answered request keeps later create exceptions from being blamed on
              // it.
              _openCreates.RemoveAll(c => c.Request == d.dwRequestID);
              ObjectCreated?.Invoke(d.dwRequestID, d.dwObjectID);
          };
          _sc.OnRecvSystemState += (_, d) =>
          {
              // The "Sim" state reply is 1 while the sim is running.
              if (d.dwRequestID == (uint)Req.SimState)
                  SetInFlight(d.dwInteger == 1);
          };
          _sc.OnRecvEvent += (_, d) =>
          {
              if (d.uEventID == (uint)Evt.SimStart)
                  SetInFlight(true);
              else if (d.uEventID == (uint)Evt.SimStop)
                  SetInFlight(false);
          };
          _sc.OnRecvEventObjectAddremove += (_, d) =>
          {
              // dwData carries the id of the removed object.
              if (d.uEventID == (uint)Evt.ObjectRemoved)
                  ObjectRemoved?.Invoke(d.dwData);
          };
          // Has to run after _sc is assigned, because it attaches the livery-list handler to this
          // client instance.
          Hook2024Api();
          return true;
      }
  
      private void OnOpen(SIMCONNECT_RECV_OPEN d)
      {
          var sc = _sc;
          SimName = d.szApplicationName;
          // A major version of 12 or above counts as 2024; 11 doesn't.
          Is2024 = d.dwApplicationVersionMajor >= 12;
          Opened = true;
          // These five calls must stay in UserData's field order.
          sc.AddToDataDefinition(Def.User, "ZULU TIME", "seconds", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnectClient.SIMCONNECT_UNUSED);
          sc.AddToDataDefinition(Def.User, "ZULU DAY OF YEAR", "number", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnectClient.SIMCONNECT_UNUSED);
          sc.AddToDataDefinition(Def.User, "ZULU YEAR", "number", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnectClient.SIMCONNECT_UNUSED);
          sc.AddToDataDefinition(Def.User, "PLANE LATITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnectClient.SIMCONNECT_UNUSED);
          sc.AddToDataDefinition(Def.User, "PLANE LONGITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnectClient.SIMCONNECT_UNUSED);
          sc.RegisterDataDefineStruct<UserData>(Def.User);
  
          sc.AddToDataDefinition(Def.Ai, "PLANE LATITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnectClient.SIMCONNECT_UNUSED);
          sc.AddToDataDefinition(Def.Ai, "PLANE LONGITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnectClient.SIMCONNECT_UNUSED);
          sc.AddToDataDefinition(Def.Ai, "PLANE ALTITUDE", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnectClient.SIMCONNECT_UNUSED);
          sc.AddToDataDefinition(Def.Ai, "SIM ON GROUND", "bool", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnectClient.SIMCONNECT_UNUSED);
          sc.AddToDataDefinition(Def.Ai, "GROUND VELOCITY", "knots", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnectClient.SIMCONNECT_UNUSED);
          sc.AddToDataDefinition(Def.Ai, "GENERAL ENG COMBUSTION:1", "bool", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnectClient.SIMCONNECT_UNUSED);
          sc.RegisterDataDefineStruct<AiData>(Def.Ai);

          // String variables take null units.
          sc.AddToDataDefinition(Def.AtcAirline, "ATC AIRLINE", null, SIMCONNECT_DATATYPE.STRING64, 0.0f, SimConnectClient.SIMCONNECT_UNUSED);
          sc.RegisterDataDefineStruct<AtcAirlineData>(Def.AtcAirline);
  
          sc.AddToDataDefinition(Def.AtcFlight, "ATC FLIGHT NUMBER", null, SIMCONNECT_DATATYPE.STRING8, 0.0f, SimConnectClient.SIMCONNECT_UNUSED);
          sc.RegisterDataDefineStruct<AtcFlightData>(Def.AtcFlight);

          sc.AddToDataDefinition(Def.AtcRead, "ATC AIRLINE", null, SIMCONNECT_DATATYPE.STRING64, 0.0f, SimConnectClient.SIMCONNECT_UNUSED);
          sc.AddToDataDefinition(Def.AtcRead, "ATC FLIGHT NUMBER", null, SIMCONNECT_DATATYPE.STRING8, 0.0f, SimConnectClient.SIMCONNECT_UNUSED);
          sc.AddToDataDefinition(Def.AtcRead, "ATC ID", null, SIMCONNECT_DATATYPE.STRING32, 0.0f, SimConnectClient.SIMCONNECT_UNUSED);
          sc.RegisterDataDefineStruct<AtcReadData>(Def.AtcRead);

          // No struct is registered here; SetWaypoints sends an object array of waypoint structs
          // instead.
          sc.AddToDataDefinition(Def.Waypoints, "AI WAYPOINT LIST", "number", SIMCONNECT_DATATYPE.WAYPOINT, 0.0f, SimConnectClient.SIMCONNECT_UNUSED);
  
          // Position and time of the user aircraft arrive once per second under Req.User, which
          // OnData matches.
          sc.RequestDataOnSimObject(Req.User, Def.User, SimConnectClient.SIMCONNECT_OBJECT_ID_USER,
              SIMCONNECT_PERIOD.SECOND, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
          sc.SubscribeToSystemEvent(Evt.ObjectRemoved, "ObjectRemoved");
          sc.SubscribeToSystemEvent(Evt.SimStart, "SimStart");
          sc.SubscribeToSystemEvent(Evt.SimStop, "SimStop");
          sc.MapClientEventToSimEvent(Evt.EngineAutoStart, "ENGINE_AUTO_START");
          // Events only report changes, so this asks for the current state and sets InFlight
          // correctly when connecting mid-flight.
          sc.RequestSystemState(Req.SimState, "Sim");
          Log?.Invoke($"Connected to {(Is2024 ? "MSFS 2024" : "MSFS 2020")} ({SimName} {d.dwApplicationVersionMajor}.{d.dwApplicationVersionMinor}).");
          // Is2024 comes from the sim's version and Has2024Api from this assembly, so a 2024 sim
          // can pair with a library that has no livery calls.
          if (Is2024 && !Has2024Api)
              Log?.Invoke("This build of the app was made with the MSFS 2020 SDK, so it can't choose MSFS 2024 liveries. Aircraft get their default livery.");
          // Does nothing unless the enumerate method was found.
          RequestSimAircraftList();
          Connected?.Invoke();
      }
  
      /// <summary>
      /// The sim clears its AI traffic once the player returns to the menu. FlightEnded fires once the sim
      /// has reported that it stopped and stayed stopped for <see cref="StopConfirmSeconds" />.
      /// </summary>
      public void Tick()
      {
          // Confirms a stop after 15 seconds: stopped at t, a Tick at t+10 does nothing, and a
          // Tick at t+15 or later fires. If _stoppedAt is cleared before then, FlightEnded never
          // fires.
          if (_stoppedAt is not null && (DateTime.UtcNow - _stoppedAt.Value).TotalSeconds >= StopConfirmSeconds)
          {
              // Clearing _stoppedAt first makes FlightEnded fire once per stop.
              _stoppedAt = null;
              _inFlight = false;
              Log?.Invoke("Back in the menu: the sim cleared its AI traffic.");
              FlightEnded?.Invoke();
          }
      }

      private const double StopConfirmSeconds = 15.0;
      private bool _inFlight;
      private DateTime? _stoppedAt;

      /// <summary>
      /// A start clears any pending stop and, when the sim wasn't already flying, marks it flying
      /// from now. A stop only starts the confirmation that Tick finishes.
      /// </summary>
      private void SetInFlight(bool flying)
      {
          if (!flying)
          {
              if (_inFlight)
                  _stoppedAt ??= DateTime.UtcNow;
              return;
          }
          _stoppedAt = null;
          if (_inFlight)
              return;
          _inFlight = true;
          _inFlightSince = DateTime.UtcNow;
          FlightStarted?.Invoke();
      }
  
      private void OnData(SIMCONNECT_RECV_SIMOBJECT_DATA d)
      {
          // An id like 10,005 is a tracking reply and 3,000,000,042 is an ATC read; action and
          // list ids match nothing and are dropped.
          if (d.dwRequestID == (uint)Req.User)
              UserUpdated?.Invoke((UserData)d.dwData[0]);
          else if (d.dwRequestID is >= TrackBase and < ActionBase)
              AiUpdated?.Invoke(d.dwObjectID, (AiData)d.dwData[0]);
          else if (d.dwRequestID >= AtcReadBase)
              AtcRead?.Invoke(d.dwObjectID, (AtcReadData)d.dwData[0]);
      }
  
      private void OnException(SIMCONNECT_RECV_EXCEPTION d)
      {
          var e = (SIMCONNECT_EXCEPTION)d.dwException;
          // Dropped without logging or rejecting a create.
          if (e == SIMCONNECT_EXCEPTION.NAME_UNRECOGNIZED)
              return;
          string name = e.ToString();
          // The hint is appended to the logged message; unlisted exceptions get none.
          string hint = name switch
          {
              "CREATE_OBJECT_FAILED" =>
                  " The sim couldn't create an aircraft: check its title is installed and AI-capable, and that the airport has a parking spot big enough for it.",
              "OBJECT_CONTAINER" =>
                  " The sim couldn't find an aircraft with that title. Check it matches the title= line in the aircraft.cfg exactly.",
              "LOAD_FLIGHTPLAN_FAILED" =>
                  " The sim couldn't read a flight plan file. Re-export the package and open the new zip.",
              "OBJECT_AI" or "OBJECT_ATC" =>
                  " The sim couldn't set up an AI aircraft. This can happen while a flight is still loading; the app retries automatically.",
              "OBJECT_OUTSIDE_REALITY_BUBBLE" =>
                  " The sim only creates AI aircraft in the area around you. That flight was too far away; fly closer or lower the Range slider.",
              _ => ""
          };
          // Exception messages are matched by kind, not by request id, so a create-related
          // exception is pinned on the oldest pending create that is under 15 seconds old. Creates
          // sent at t=0 and t=20 and an exception at t=22 give a cutoff of t=7: the t=0 entry is
          // pruned and the t=20 one is rejected.
          if (name is "CREATE_OBJECT_FAILED" or "OBJECT_OUTSIDE_REALITY_BUBBLE" or "OBJECT_AI"
              or "OBJECT_ATC" or "OBJECT_CONTAINER" or "OBJECT_SCHEDULE")
          {
              DateTime cutoff = DateTime.UtcNow.AddSeconds(-15);
              // Creates the sim never answered are pruned here so they can't absorb later
              // exceptions; with none left, the exception is logged instead.
              _openCreates.RemoveAll(c => c.Sent < cutoff);
              if (_openCreates.Count > 0)
              {
                  var (id, _) = _openCreates[0];
                  _openCreates.RemoveAt(0);
                  CreateRejected?.Invoke(id, name);
                  return;
              }
          }
  
          Log?.Invoke($"SimConnect reported {e}.{hint}");
      }
  
      public void ReceiveMessage()
      {
          try
          {
              // Runs every attached handler synchronously; a COMException here is treated as a
              // lost link.
              _sc?.ReceiveMessage();
          }
          catch (COMException)
          {
              Log?.Invoke("Lost the connection to the simulator.");
              Close();
          }
      }
  
      public void Close()
      {
          // Close can be called more than once; Disconnected only fires if a client existed.
          bool wasOpen = _sc is not null;
          try
          {
              // Dispose errors are swallowed so the state reset below always runs.
              _sc?.Dispose();
          }
          catch
          {
              // Ignore shutdown errors.
          }
  
          // Everything is reset, so a reconnect starts with no stale lists, pending creates or
          // tracking ids; the id counters keep counting.
          _sc = null;
          Opened = false;
          _inFlight = false;
          _stoppedAt = null;
          Is2024 = false;
          _simList.Clear();
          _simAircraft.Clear();
          _simHeli.Clear();
          _simHeliAll.Clear();
          SimHelicopterTitles.Clear();
          _simAircraftDone = false;
          _openCreates.Clear();
          _trackReqByObject.Clear();
          if (wasOpen)
              Disconnected?.Invoke();
      }

      public void Dispose() => Close();
  
      private uint NextAction() => _nextAction++;
      /// <summary>
      /// Records the request as pending with its send time; an assigned-id message, OnException's
      /// matching, OnException's 15-second pruning or Close removes it.
      /// </summary>
      private uint NextCreate()
      {
          uint r = NextAction();
          _openCreates.Add((r, DateTime.UtcNow));
          return r;
      }

      /// <summary>
      /// Returns the request id at once; the object id arrives later through ObjectCreated under
      /// the same request id. The livery is used only on the EX1 path.
      /// </summary>
      public uint CreateParked(string title, string livery, string tailNumber, string airportIcao)
      {
          uint req = NextCreate();
          // The dictionary keys let Call match parameters by name; the trailing list is the
          // positional order it falls back to.
          if (Is2024 && _parkedEx1 is not null)
              Guard(() => Call(_parkedEx1, new()
              {
                  ["title"] = title, ["livery"] = livery, ["tail"] = Tail(tailNumber),
                  ["airport"] = airportIcao, ["request"] = (Req)req
              }, "title", "livery", "tail", "airport", "request"));
          else
              Guard(() => _sc!.AICreateParkedATCAircraft(title, Tail(tailNumber), airportIcao, (Req)req));
          return req;
      }
  
      public uint CreateEnroute(string title, string livery, string tailNumber, int flightNumber, string planPathNoExt, double planPosition)
      {
          // Even when disconnected, a request id is returned and a pending create is recorded,
          // because Guard skips only the call itself.
          uint req = NextCreate();
          if (Is2024 && _enrouteEx1 is not null)
              Guard(() => Call(_enrouteEx1, new()
              {
                  ["title"] = title, ["livery"] = livery, ["tail"] = Tail(tailNumber),
                  ["flightnumber"] = flightNumber, ["plan"] = planPathNoExt,
                  ["position"] = planPosition, ["touch"] = false, ["request"] = (Req)req
              }, "title", "livery", "tail", "flightnumber", "plan", "position", "touch", "request"));
          else
              Guard(() => _sc!.AICreateEnrouteATCAircraft(title, Tail(tailNumber), flightNumber, planPathNoExt, planPosition, false, (Req)req));
          return req;
      }
  
      /// <summary>
      /// Pitch and bank start at zero; altitude, heading and the ground flag come from the caller.
      /// </summary>
      public uint CreateNonAtc(string title, string livery, string tailNumber, GeoPoint position,
          double altitudeFt, double headingDeg, bool onGround, double airspeedKts)
      {
          uint req = NextCreate();
          // Airspeed is a uint, so the value is rounded and negatives clamp to zero: -3.4 becomes
          // 0 and 149.6 becomes 150.
          var init = new SIMCONNECT_DATA_INITPOSITION
          {
              Latitude = position.Lat,
              Longitude = position.Lon,
              Altitude = altitudeFt,
              Pitch = 0,
              Bank = 0,
              Heading = headingDeg,
              OnGround = onGround ? 1u : 0u,
              Airspeed = (uint)Math.Max(0.0, Math.Round(airspeedKts))
          };
          if (Is2024 && _nonAtcEx1 is not null)
              Guard(() => Call(_nonAtcEx1, new()
              {
                  ["title"] = title, ["livery"] = livery, ["tail"] = Tail(tailNumber),
                  ["init"] = init, ["request"] = (Req)req
              }, "title", "livery", "tail", "init", "request"));
          else
              Guard(() => _sc!.AICreateNonATCAircraft(title, Tail(tailNumber), init, (Req)req));
          return req;
      }
  
      public void SetWaypoints(uint objectId, IReadOnlyList<AiWaypoint> waypoints)
      {
          // Every waypoint asks for its speed and for a computed vertical speed; the AGL and
          // ground flags are set per waypoint.
          object[] list = waypoints.Select(w => new SIMCONNECT_DATA_WAYPOINT
          {
              Latitude = w.Lat,
              Longitude = w.Lon,
              Altitude = w.AltFt,
              Flags = (uint)(SIMCONNECT_WAYPOINT_FLAGS.SPEED_REQUESTED
                             | SIMCONNECT_WAYPOINT_FLAGS.COMPUTE_VERTICAL_SPEED
                             | (w.Agl ? SIMCONNECT_WAYPOINT_FLAGS.ALTITUDE_IS_AGL : 0)
                             | (w.OnGround ? SIMCONNECT_WAYPOINT_FLAGS.ON_GROUND : 0)),
              ktsSpeed = w.Kts,
              percentThrottle = 0
          }).Cast<object>().ToArray();
          // An empty list sends nothing, so the aircraft keeps its current route.
          if (list.Length == 0)
              return;
          Guard(() => _sc!.SetDataOnSimObject(Def.Waypoints, objectId, SIMCONNECT_DATA_SET_FLAG.DEFAULT, list));
      }
  
      /// <summary>
      /// Sends ENGINE_AUTO_START to that one object.
      /// </summary>
      public void StartEngines(uint objectId)
          => Guard(() => _sc!.TransmitClientEvent(objectId, Evt.EngineAutoStart, 0, Priority.Highest, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY));

      /// <summary>
      /// The 2024 SDK adds AICreateParkedATCAircraft_EX1, AICreateEnrouteATCAircraft_EX1 and
      /// AICreateNonATCAircraft_EX1, and those are the only create calls that carry a livery. A build of this app
      /// against the 2020 SDK doesn't have them, so on a 2024 sim the aircraft lose their livery.
      /// Everything 2024-only is looked up at run time, so the same build runs against 2020 and 2024.
      /// </summary>
      private void Hook2024Api()
      {
          var t = typeof(SimConnectClient);
          // GetMethod returns null when the name is missing, which keeps the 2020 path in use.
          _parkedEx1 = t.GetMethod("AICreateParkedATCAircraft_EX1");
          _enrouteEx1 = t.GetMethod("AICreateEnrouteATCAircraft_EX1");
          _nonAtcEx1 = t.GetMethod("AICreateNonATCAircraft_EX1");
          _enumerate = t.GetMethod("EnumerateSimObjectsAndLiveries");
          // Takes the first event on the client whose name mentions liveries; its handler delivers
          // the enumerate replies.
          var ev = t.GetEvents().FirstOrDefault(e => e.Name.Contains("Livery", StringComparison.OrdinalIgnoreCase)
                                                  || e.Name.Contains("Liveries", StringComparison.OrdinalIgnoreCase));
          Type? handler = ev?.EventHandlerType;
          if (handler is not null)
          {
              var mi = typeof(SimConnectBridge).GetMethod(nameof(OnSimListPart),
                  BindingFlags.Instance | BindingFlags.NonPublic)!;
              // With throwOnBindFailure false, this yields null when OnSimListPart can't match the
              // event's handler signature, and then no list ever arrives.
              Delegate? d = Delegate.CreateDelegate(handler, this, mi, false);
              if (d is not null)
                  ev!.AddEventHandler(_sc, d);
          }
      }

      /// <summary>Asks the sim for the aircraft titles and liveries it can use (MSFS 2024 only).</summary>
      public void RequestSimAircraftList()
      {
          // Needs an open client and the 2024 enumerate method; the object-type enum is found by
          // its name, because its type exists only in the loaded assembly.
          if (_sc is null || _enumerate is null)
              return;
          var parameters = _enumerate.GetParameters();
          var typeParam = parameters.FirstOrDefault(p => p.ParameterType.IsEnum
                                                      && p.ParameterType.Name.Contains("SIMOBJECT_TYPE", StringComparison.OrdinalIgnoreCase));
          if (typeParam is null)
              return;
          // Clears every list before asking again, so parts from two requests can't mix.
          _simList.Clear();
          _simAircraft.Clear();
          _simHeli.Clear();
          _simHeliAll.Clear();
          SimHelicopterTitles.Clear();
          _simAircraftDone = false;
          Guard(() => Call(_enumerate, new()
          {
              ["request"] = Req.SimList,
              ["type"] = Enum.Parse(typeParam.ParameterType, "AIRCRAFT", true)
          }, "request", "type"));
          // Helicopters are asked for only when the enum defines a HELICOPTER value.
          if (Enum.GetNames(typeParam.ParameterType).Any(n => n.Equals("HELICOPTER", StringComparison.OrdinalIgnoreCase)))
              Guard(() => Call(_enumerate, new()
              {
                  ["request"] = Req.SimListHeli,
                  ["type"] = Enum.Parse(typeParam.ParameterType, "HELICOPTER", true)
              }, "request", "type"));
      }

      /// <summary>
      /// Replies arrive in numbered parts. With dwOutOf = 3, parts 0 and 1 only add entries and
      /// return, and part 2 (2 + 1 &lt; 3 is false) completes the list. Missing counters default to
      /// 0 of 1, so an unlabeled reply counts as complete.
      /// </summary>
      private void OnSimListPart(SimConnectClient sender, object data)
      {
          try
          {
              bool isHeli = Convert.ToUInt32(Member(data, "dwRequestID") ?? 0u) == (uint)Req.SimListHeli;
              var target = isHeli ? _simHeli : _simList;
              uint number = Convert.ToUInt32(Member(data, "dwEntryNumber") ?? 0u);
              uint outOf = Convert.ToUInt32(Member(data, "dwOutOf") ?? 1u);
              if (Member(data, "rgData") is Array arr)
                  foreach (var item in arr)
                  {
                      if (item is null) continue;
                      string? title = Member(item, "AircraftTitle") as string;
                      string? livery = Member(item, "LiveryName") as string;
                      // When the entry has no AircraftTitle member, the first two string fields,
                      // in reflection order, serve as title and livery.
                      if (title is null)
                      {
                          var strings = item.GetType().GetFields()
                              .Where(f => f.FieldType == typeof(string))
                              .Select(f => f.GetValue(item) as string).ToList();
                          title = strings.ElementAtOrDefault(0);
                          livery ??= strings.ElementAtOrDefault(1);
                      }
                      if (!string.IsNullOrWhiteSpace(title))
                          target.Add((title.Trim(), livery?.Trim() ?? ""));
                  }
              if (number + 1 < outOf)
                  return;
              // A completed list proves this is a 2024 sim, whatever the version check said.
              Is2024 = true;
              if (isHeli)
              {
                  _simHeliAll.Clear();
                  _simHeliAll.AddRange(_simHeli);
                  foreach (var h in _simHeli)
                      SimHelicopterTitles.Add(h.Title);
                  Log?.Invoke($"MSFS 2024 lists {_simHeli.Count} helicopters and liveries you can use.");
              }
              else
              {
                  _simAircraft.Clear();
                  _simAircraft.AddRange(_simList);
                  _simAircraftDone = true;
                  Log?.Invoke($"MSFS 2024 lists {_simAircraft.Count} aircraft and liveries you can use.");
              }
              // The collecting list is emptied once copied, ready for the next request.
              target.Clear();
              // Fires when the aircraft list completes and again when a later helicopter list
              // completes; a helicopter list that finishes first is included when the aircraft
              // list completes.
              if (_simAircraftDone)
                  SimAircraftListed?.Invoke(_simAircraft.Concat(_simHeliAll).ToList());
          }
          catch (Exception ex)
          {
              // This runs inside ReceiveMessage, so catching here keeps a bad reply out of the
              // message loop.
              Log?.Invoke("Couldn't read MSFS 2024's aircraft list: " + ex.Message);
          }
      }

      /// <summary>The structs are defined inside SimConnect, so read their fields and properties by name.</summary>
      private static object? Member(object o, string name)
      {
          // Tries a field first, then a property; a field holding null also falls through to the
          // property lookup, and null comes back when neither has a value.
          var type = o.GetType();
          object? v = type.GetField(name)?.GetValue(o);
          if (v is null)
          {
              var p = type.GetProperty(name);
              v = p?.GetValue(o);
          }
          return v;
      }

      /// <summary>
      /// Calls a SimConnect method by matching each parameter to a value by its name, so the same code works
      /// against both the 2020 SDK's signature and the 2024 SDK's, whose parameter order differs.
      /// </summary>
      private void Call(MethodInfo m, Dictionary<string, object?> values, params string[] order)
      {
          // Maps each parameter name to a value key by substring, checked in this order:
          // "dFlightPlanPosition" matches "position" before "flightplan", and "dwRequestID"
          // matches "request". If any parameter is unmatched, its key wasn't supplied or two
          // parameters claim one key, matching is abandoned and the positional order list is used,
          // provided its length equals the parameter count. Otherwise the
          // InvalidOperationException goes to Guard.
          var parameters = m.GetParameters();
          object?[]? args = new object?[parameters.Length];
          var used = new HashSet<string>();
          for (int i = 0; i < parameters.Length; i++)
          {
              string key = (parameters[i].Name ?? "").ToLowerInvariant();
              string? pick = key.Contains("livery") ? "livery"
                             : key.Contains("container") || key.Contains("title") ? "title"
                             : key.Contains("tail") ? "tail"
                             : key.Contains("airport") ? "airport"
                             : key.Contains("init") ? "init"
                             : key.Contains("flightnumber") ? "flightnumber"
                             : key.Contains("position") ? "position"
                             : key.Contains("flightplan") || key.Contains("path") ? "plan"
                             : key.Contains("touch") ? "touch"
                             : key.Contains("request") ? "request"
                             : key.Contains("type") ? "type"
                             : null;
              if (pick is null || !values.ContainsKey(pick) || !used.Add(pick))
              {
                  args = null;
                  break;
              }
              args[i] = ConvertArg(values[pick], parameters[i].ParameterType);
          }
          if (args is null)
          {
              if (parameters.Length != order.Length)
                  throw new InvalidOperationException($"{m.Name} has an unexpected signature in this SimConnect DLL.");
              args = parameters.Select((p, i) => ConvertArg(values[order[i]], p.ParameterType)).ToArray();
          }
          try
          {
              // The COMException is unwrapped from TargetInvocationException so Guard logs the
              // sim's own message.
              m.Invoke(_sc, args);
          }
          catch (TargetInvocationException ex) when (ex.InnerException is COMException ce)
          {
              throw ce;
          }
      }

      /// <summary>
      /// Enums convert by number, so Req.SimList (3) becomes 3 in the assembly's request enum type;
      /// other mismatches use Convert.ChangeType and throw cast or format errors, which Guard
      /// catches.
      /// </summary>
      private static object? ConvertArg(object? v, Type to)
      {
          if (v is null || to.IsInstanceOfType(v)) return v;
          if (to.IsEnum && v is Enum e) return Enum.ToObject(to, Convert.ToUInt32(e));
          return Convert.ChangeType(v, to);
      }

      /// <summary>
      /// A blank airline or flight number is skipped, leaving the sim's current value. A flight
      /// number keeps its last 7 characters: "12345678" becomes "2345678".
      /// </summary>
      public void SetAtcIdentity(uint objectId, string airline, string flightNumber)
      {
          if (!string.IsNullOrWhiteSpace(airline))
          {
              string a = airline.Trim();
              if (a.Length > 63)
                  a = a[..63];
              Guard(() => _sc!.SetDataOnSimObject(Def.AtcAirline, objectId, SIMCONNECT_DATA_SET_FLAG.DEFAULT,
                  new AtcAirlineData { Value = a }));
          }
          if (!string.IsNullOrWhiteSpace(flightNumber))
          {
              string n = flightNumber.Trim();
              if (n.Length > 7)
                  n = n[^7..];
              Guard(() => _sc!.SetDataOnSimObject(Def.AtcFlight, objectId, SIMCONNECT_DATA_SET_FLAG.DEFAULT,
                  new AtcFlightData { Value = n }));
          }
      }
  
      /// <summary>
      /// Takes a fresh action id; no reply to it is awaited.
      /// </summary>
      public void SetFlightPlan(uint objectId, string planPathNoExt)
          => Guard(() => _sc!.AISetAircraftFlightPlan(objectId, planPathNoExt, (Req)NextAction()));
  
      /// <summary>
      /// The sim's removal is reported later through the ObjectRemoved event.
      /// </summary>
      public void Remove(uint objectId)
          => Guard(() => _sc!.AIRemoveObject(objectId, (Req)NextAction()));
  
      /// <summary>
      /// A second call for the same object does nothing. Tracking ids wrap from 999,999 back to
      /// 10,000. Two subscriptions start: flight data every second, and ATC strings checked every
      /// second but sent only when changed.
      /// </summary>
      public void Track(uint objectId)
      {
          if (_trackReqByObject.ContainsKey(objectId))
              return;
          uint req = _nextTrack++;
          if (_nextTrack >= ActionBase)
              _nextTrack = TrackBase;
          _trackReqByObject[objectId] = req;
          Guard(() => _sc!.RequestDataOnSimObject((Req)req, Def.Ai, objectId,
              SIMCONNECT_PERIOD.SECOND, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0));
          Guard(() => _sc!.RequestDataOnSimObject((Req)AtcReq(objectId), Def.AtcRead, objectId,
              SIMCONNECT_PERIOD.SECOND, SIMCONNECT_DATA_REQUEST_FLAG.CHANGED, 0, 0, 0));
      }
  
      public void Untrack(uint objectId)
      {
          // Sets both subscriptions to NEVER under their original ids; the ATC id is recomputed
          // from the object id, so it matches the one Track used.
          if (!_trackReqByObject.Remove(objectId, out uint req))
              return;
          Guard(() => _sc!.RequestDataOnSimObject((Req)req, Def.Ai, objectId,
              SIMCONNECT_PERIOD.NEVER, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0));
          Guard(() => _sc!.RequestDataOnSimObject((Req)AtcReq(objectId), Def.AtcRead, objectId,
              SIMCONNECT_PERIOD.NEVER, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0));
      }

      /// <summary>
      /// Object 1,000,000,123 gives 3,000,000,123, and object 42 gives 3,000,000,042.
      /// </summary>
      private static uint AtcReq(uint objectId) => AtcReadBase + (objectId % 1_000_000_000u);
  
      /// <summary>
      /// Tail numbers longer than 12 characters keep their first 12.
      /// </summary>
      private static string Tail(string s) => s.Length <= 12 ? s : s[..12];
      /// <summary>
      /// Kept oldest first, because OnException rejects the entry at index 0.
      /// </summary>
      private readonly List<(uint Request, DateTime Sent)> _openCreates = new();

      /// <summary>
      /// SimConnect calls throw COMException when the link dies or a value is out of range, and reflected calls
      /// can throw argument or conversion errors. Never let those crash the process: log them and drop this attempt.
      /// </summary>
      private void Guard(Action call)
      {
          // Does nothing while disconnected, so every wrapped call quietly becomes a no-op.
          if (_sc is null)
              return;
          try
          {
              call();
          }
          catch (COMException ex)
          {
              Log?.Invoke("SimConnect call failed: " + ex.Message);
          }
          catch (Exception ex) when (ex is InvalidOperationException or TargetInvocationException
              or ArgumentException or InvalidCastException or FormatException)
          {
              Log?.Invoke("SimConnect call failed: " + (ex.InnerException?.Message ?? ex.Message));
          }
      }
  }
