/*
 * Represents sim time as fractional minutes since a fixed UTC reference, so times can be compared
 * and shifted as plain doubles. It also rebuilds a UTC instant from the simulator's zulu
 * variables.
 */
namespace SimpleFlightTraffic.Core;

/// <summary>Converts between UTC times and minutes since a fixed reference.</summary>
public static class SimClock
{
    public static readonly DateTime Reference = new(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    public static double ToMinutes(DateTime utc) => (utc - Reference).TotalMinutes;
    public static DateTime FromMinutes(double minutes) => Reference.AddMinutes(minutes);

    /// <summary>
    /// Builds sim UTC from the three sim vars (zulu year, zulu day-of-year, zulu time seconds).
    /// </summary>
    public static DateTime FromSimVars(double zuluYear, double zuluDayOfYear, double zuluTimeSeconds)
    {
        // The raw doubles are rounded and clamped: the year is kept within 1900–2999, the day is
        // at least 1, and negative seconds become 0. Day 32 yields 1 February.
        int year = Math.Clamp((int)Math.Round(zuluYear), 1900, 2999);
        int day = Math.Max(1, (int)Math.Round(zuluDayOfYear));
        var utc = new DateTime(year, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddDays(day - 1);
        return utc.AddSeconds(Math.Max(0, zuluTimeSeconds));
    }
}
