using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SimpleFlightTraffic.Core;

public sealed class FlightInstance : INotifyPropertyChanged
{
    public required Schedule Schedule { get; init; }
    public required Leg Leg { get; init; }
    public required long Cycle { get; init; }

    /// <summary>Unique key for this instance.</summary>
    public string Key => $"{Schedule.Index}:{Leg.Index}:{Cycle}";

    public required double DepartAbs { get; init; }
    public required double ArriveAbs { get; init; }

    public string Registration => Schedule.Registration;
    public string Flight => Leg.FlightNumber;
    public string Route => Leg.From + " → " + Leg.To;
    public string Title => Schedule.Title;
    public double DisplayOffset { get; init; }
    public string DepartUtc => SimClock.FromMinutes(DepartAbs - DisplayOffset).ToString("ddd HH:mm");
    public string ArriveUtc => SimClock.FromMinutes(ArriveAbs - DisplayOffset).ToString("ddd HH:mm");
    public double BlockMinutes => ArriveAbs - DepartAbs;

    private FlightState _state;
    public FlightState State
    {
        get => _state;
        set { if (Set(ref _state, value)) OnChanged(nameof(IsActive)); }
    }

    private string _note = "";
    private double? _distanceNm;
    private double? _altitudeFt;
    public string Note { get => _note; set => Set(ref _note, value); }
    public double? DistanceNm { get => _distanceNm; set => Set(ref _distanceNm, value); }
    public double? AltitudeFt { get => _altitudeFt; set => Set(ref _altitudeFt, value); }
    public uint? ObjectId { get; set; }
    public uint? PendingRequest { get; set; }
    public DateTime PendingSinceWall { get; set; }
    public bool SpawnedEnroute { get; set; }
    public bool PlanGiven { get; set; }
    public bool SeenAirborne { get; set; }
    public bool OnGround { get; set; } = true;
    public DateTime? LandedWall { get; set; }
    public GeoPoint Position { get; set; }
    public double GroundSpeedKts { get; set; }
    public int SimRemovals { get; set; }
    public int FailedSpawns { get; set; }
    public DateTime? RetryAfterWall { get; set; }

    public bool IsActive => State is FlightState.Spawning or FlightState.InTheAir or FlightState.Descending
        or FlightState.Parked or FlightState.Departed;

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnChanged(string? name) => PropertyChanged?.Invoke(this, new(name));
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnChanged(name);
        return true;
    }
}

/// <summary>Traffic settings.</summary>
public sealed class TrafficOptions
{
    /// <summary>Spawn when simulated aircraft is within this distance of the airplane [nm].</summary>
    public double RangeNm { get; set; } = 60;
    /// <summary>How early to spawn ahead of the schedule [min].</summary>
    public double LeadMinutes { get; set; } = 20;
    /// <summary>Reuse an aircraft parked at the same airport if it is due back within this window [min].</summary>
    public double TurnaroundReuseMinutes { get; set; } = 120;
    /// <summary>Allowed overrun past the scheduled arrival [min].</summary>
    public double OverrunMinutes { get; set; } = 45;
    /// <summary>Cancel a spawn that never came back after this long [s].</summary>
    public double CreateTimeoutSeconds { get; set; } = 20;
    /// <summary>Leave a landed aircraft simulated this long before removing it [s].</summary>
    public double LandedLingerSeconds { get; set; } = 240;
    /// <summary>How far ahead flights are listed [h].</summary>
    public double ListAheadHours { get; set; } = 24;
    /// <summary>Safety cap on simultaneously simulated aircraft.</summary>
    public int MaxActive { get; set; } = 40;
}
