/*
 * STAND-IN for MSFS's managed SimConnect library (Microsoft.FlightSimulator.SimConnect), which no
 * package registry serves and which only talks to a running simulator. MSFS is the host program,
 * so this is no simulator: it holds just the types, members and enum values that
 * SimConnectBridge uses, so the program builds. Its constructor throws COMException, as the real
 * library does when no simulator answers, so TryConnect returns false and the program waits for
 * MSFS. Build against the MSFS SDK's own DLL to fly for real (README).
 */
using System.Runtime.InteropServices;

namespace Microsoft.FlightSimulator.SimConnect;

public enum SIMCONNECT_DATATYPE { FLOAT64, STRING8, STRING32, STRING64, WAYPOINT }

public enum SIMCONNECT_PERIOD { NEVER, SECOND }

[Flags]
public enum SIMCONNECT_DATA_REQUEST_FLAG { DEFAULT = 0, CHANGED = 1 }

public enum SIMCONNECT_DATA_SET_FLAG { DEFAULT = 0 }

[Flags]
public enum SIMCONNECT_EVENT_FLAG { DEFAULT = 0, GROUPID_IS_PRIORITY = 1 }

[Flags]
public enum SIMCONNECT_WAYPOINT_FLAGS : uint
{
    NONE = 0, SPEED_REQUESTED = 1, COMPUTE_VERTICAL_SPEED = 2, ALTITUDE_IS_AGL = 4, ON_GROUND = 8,
}

public enum SIMCONNECT_EXCEPTION : uint
{
    NONE, NAME_UNRECOGNIZED, CREATE_OBJECT_FAILED, LOAD_FLIGHTPLAN_FAILED, OBJECT_CONTAINER,
    OBJECT_AI, OBJECT_ATC, OBJECT_SCHEDULE, OBJECT_OUTSIDE_REALITY_BUBBLE,
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct SIMCONNECT_DATA_INITPOSITION
{
    public double Latitude, Longitude, Altitude, Pitch, Bank, Heading;
    public uint OnGround, Airspeed;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct SIMCONNECT_DATA_WAYPOINT
{
    public double Latitude, Longitude, Altitude;
    public uint Flags;
    public double ktsSpeed, percentThrottle;
}

public class SIMCONNECT_RECV { }

public class SIMCONNECT_RECV_OPEN : SIMCONNECT_RECV
{
    public string szApplicationName = "";
    public uint dwApplicationVersionMajor, dwApplicationVersionMinor;
}

public class SIMCONNECT_RECV_EXCEPTION : SIMCONNECT_RECV { public uint dwException; }

public class SIMCONNECT_RECV_SIMOBJECT_DATA : SIMCONNECT_RECV
{
    public uint dwRequestID, dwObjectID;
    public object[] dwData = [];
}

public class SIMCONNECT_RECV_ASSIGNED_OBJECT_ID : SIMCONNECT_RECV { public uint dwRequestID, dwObjectID; }

public class SIMCONNECT_RECV_SYSTEM_STATE : SIMCONNECT_RECV { public uint dwRequestID, dwInteger; }

public class SIMCONNECT_RECV_EVENT : SIMCONNECT_RECV { public uint uEventID, dwData; }

public class SIMCONNECT_RECV_EVENT_OBJECT_ADDREMOVE : SIMCONNECT_RECV_EVENT { }

public delegate void SimConnectHandler<T>(SimConnect sender, T data);

/// <summary>The SimConnect client: no simulator answers here, so it can't be created.</summary>
public class SimConnect : IDisposable
{
    public const uint SIMCONNECT_UNUSED = uint.MaxValue;
    public const uint SIMCONNECT_OBJECT_ID_USER = 0;

    /// <summary>
    /// This stub always throws, whatever the arguments. The real client opens a connection and
    /// throws COMException only when no simulator answers.
    /// </summary>
    public SimConnect(string name, IntPtr hWnd, uint userEventWin32, WaitHandle? eventHandle, uint configIndex)
        => throw new COMException("No simulator is running (SimConnect stand-in).");

    /// <summary>
    /// None of these events is ever raised in this stub. The real client raises them from
    /// ReceiveMessage as the simulator's messages arrive.
    /// </summary>
    public event SimConnectHandler<SIMCONNECT_RECV_OPEN>? OnRecvOpen;
    public event SimConnectHandler<SIMCONNECT_RECV>? OnRecvQuit;
    public event SimConnectHandler<SIMCONNECT_RECV_EXCEPTION>? OnRecvException;
    public event SimConnectHandler<SIMCONNECT_RECV_SIMOBJECT_DATA>? OnRecvSimobjectData;
    public event SimConnectHandler<SIMCONNECT_RECV_ASSIGNED_OBJECT_ID>? OnRecvAssignedObjectId;
    public event SimConnectHandler<SIMCONNECT_RECV_SYSTEM_STATE>? OnRecvSystemState;
    public event SimConnectHandler<SIMCONNECT_RECV_EVENT>? OnRecvEvent;
    public event SimConnectHandler<SIMCONNECT_RECV_EVENT_OBJECT_ADDREMOVE>? OnRecvEventObjectAddremove;

    /// <summary>
    /// These bodies are empty, so nothing is registered, requested, sent or created. The real calls
    /// send each request to the simulator.
    /// </summary>
    public void AddToDataDefinition(Enum defineId, string datumName, string? unitsName, SIMCONNECT_DATATYPE datumType, float epsilon, uint datumId) { }
    public void RegisterDataDefineStruct<T>(Enum defineId) { }
    public void RequestDataOnSimObject(Enum requestId, Enum defineId, uint objectId, SIMCONNECT_PERIOD period, SIMCONNECT_DATA_REQUEST_FLAG flags, uint origin, uint interval, uint limit) { }
    public void SetDataOnSimObject(Enum defineId, uint objectId, SIMCONNECT_DATA_SET_FLAG flags, object data) { }
    public void SubscribeToSystemEvent(Enum eventId, string systemEventName) { }
    public void MapClientEventToSimEvent(Enum eventId, string eventName) { }
    public void RequestSystemState(Enum requestId, string state) { }
    public void TransmitClientEvent(uint objectId, Enum eventId, uint data, Enum groupId, SIMCONNECT_EVENT_FLAG flags) { }
    public void AICreateParkedATCAircraft(string containerTitle, string tailNumber, string airportId, Enum requestId) { }
    public void AICreateEnrouteATCAircraft(string containerTitle, string tailNumber, int flightNumber, string flightPlanPath, double flightPlanPosition, bool touchAndGo, Enum requestId) { }
    public void AICreateNonATCAircraft(string containerTitle, string tailNumber, SIMCONNECT_DATA_INITPOSITION initPos, Enum requestId) { }
    public void AISetAircraftFlightPlan(uint objectId, string flightPlanPath, Enum requestId) { }
    public void AIRemoveObject(uint objectId, Enum requestId) { }
    /// <summary>
    /// This does nothing in the stub. The real one hands queued simulator messages to the events
    /// above.
    /// </summary>
    public void ReceiveMessage() { }
    public void Dispose() { }
}
