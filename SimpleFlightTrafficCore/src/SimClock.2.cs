namespace SimpleFlightTraffic.Core;

/// <summary>Simulator time as minutes since a fixed UTC reference.</summary>
public static class SimClock
{
    public static readonly DateTime Reference = new(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    public static double ToMinutes(DateTime utc) => (utc - Reference).TotalMinutes;

    public static DateTime FromMinutes(double minutes) => Reference.AddMinutes(minutes);

    /// <summary>UTC time from the sim's zulu year, day of year and seconds of day.</summary>
    public static DateTime FromSimVars(double zuluYear, double zuluDayOfYear, double zuluTimeSeconds)
    {
        var year = Math.Clamp((int)Math.Round(zuluYear), 1900, 2999);
        var day = Math.Max(1, (int)Math.Round(zuluDayOfYear));
        var start = new DateTime(year, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddDays(day - 1);
        return start.AddSeconds(Math.Max(0, zuluTimeSeconds));
    }
}
