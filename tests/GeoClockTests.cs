/*
 * Checks SimClock's conversion of the sim's zulu year, day and seconds into a UTC DateTime, and
 * Geo's great-circle helpers, against hand-worked values. The clock test also round-trips each
 * result through ToMinutes and FromMinutes. The Geo tests use points on the equator, where
 * longitude steps give easy nautical-mile figures.
 */
namespace SimpleFlightTraffic.Core.Tests;

public class GeoClockTests
{
    /// <summary>
    /// Day 32 of 2024 is 1 February. Year 2024.4 rounds to 2024, a leap year, so day 366 is 31
    /// December. Year 1800 clamps up to 1900, day 0 to 1 January and −20 s to midnight. Year 3100
    /// clamps down to 2999.
    /// </summary>
    [Theory]
    [InlineData(2024.0, 32.0, 3600.5, "2024-02-01 01:00:00.5")]
    [InlineData(2024.4, 366.0, 0.0, "2024-12-31 00:00:00.0")]
    [InlineData(1800.0, 0.0, -20.0, "1900-01-01 00:00:00.0")]
    [InlineData(3100.0, 1.0, 86399.0, "2999-01-01 23:59:59.0")]
    public void FromSimVars_rounds_and_clamps_the_zulu_values(double year, double day, double seconds, string utc)
    {
        var t = SimClock.FromSimVars(year, day, seconds);
        Assert.Equal(utc, t.ToString("yyyy-MM-dd HH:mm:ss.f"));
        Assert.Equal(DateTimeKind.Utc, t.Kind);
        // The half second in the first row must survive ToMinutes and FromMinutes to within a
        // millisecond.
        Assert.Equal(t, SimClock.FromMinutes(SimClock.ToMinutes(t)), TimeSpan.FromMilliseconds(1));
    }

    [Fact]
    public void Distance_and_bearing_follow_the_great_circle()
    {
        // One degree of latitude measures 60.04 NM, and a point to itself measures exactly zero.
        Assert.Equal(60.04, Geo.DistanceNm(new(0, 0), new(1, 0)), 2);
        Assert.Equal(22.0, Geo.DistanceNm(Flying.AtHeathrow, Flying.AtGatwick), 0);
        // Going from longitude 1 to longitude 0 on the equator is due west, 270 degrees.
        Assert.Equal(270, Geo.BearingDeg(new(0, 1), new(0, 0)), 6);
        Assert.Equal(0, Geo.DistanceNm(Flying.AtGatwick, Flying.AtGatwick));
    }

    [Fact]
    public void Toward_and_Along_blend_positions_by_distance()
    {
        GeoPoint a = new(0, 0), b = new(0, 1);
        // Half the distance along the equator lands at longitude 0.5. A distance past the end
        // stops at b, and a zero-length leg returns a.
        Assert.Equal(0.5, Geo.Toward(a, b, Geo.DistanceNm(a, b) / 2).Lon, 9);
        Assert.Equal(b, Geo.Toward(a, b, 500));
        Assert.Equal(a, Geo.Toward(a, a, 5));

        // Segments of 30 and 70 NM: halfway is 20/70 of the way along the second.
        var route = new List<GeoPoint> { new(0, 0), new(0, 0.3), new(0, 1) };
        // Along takes a fraction of the whole route length and returns the point with a fractional
        // leg index: the whole part is the leg, the rest is the share of that leg.
        var (point, legIndex) = Geo.Along(route, 0.5);
        Assert.Equal(1 + 2.0 / 7, legIndex, 6);
        Assert.Equal(0.5, point.Lon, 6);
        // Fractions past 1 stop at the last point with index Count − 1, and a one-point route
        // gives that point at index 0.
        Assert.Equal((route[^1], 2d), Geo.Along(route, 7));
        Assert.Equal((route[0], 0d), Geo.Along([route[0]], 0.5));
        // The 30 + 70 route is one degree of equator, so dividing it by a 0.01-degree hop gives
        // 100.
        Assert.Equal(100, Geo.RouteLengthNm(route) / Geo.DistanceNm(new(0, 0), new(0, 0.01)), 6);
    }
}
