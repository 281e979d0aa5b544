/*
 * Signals a schedule-loading failure that carries only a message.
 */
namespace SimpleFlightTraffic.Core;

/// <summary>Raised for a condition that stops loading a schedule.</summary>
public sealed class ScheduleLoadException : Exception
{
    public ScheduleLoadException(string message) : base(message) { }
}
