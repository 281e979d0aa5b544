/*
 * Provides the distance and position math for routes. DistanceNm computes the haversine
 * great-circle distance, BearingDeg the initial course, and RouteLengthNm the sum of segment
 * distances. Toward and Along measure distance along the great circle but interpolate latitude and
 * longitude linearly within a segment, so the returned point lies on the straight coordinate line
 * rather than the great circle.
 */
namespace SimpleFlightTraffic.Core;

/// <summary>Great-circle geometry.</summary>
public static class Geo
{
    /// <summary>
    /// Mean earth radius expressed in nautical miles; every distance scales with it.
    /// </summary>
    private const double EarthNm = 3440.065;

    /// <summary>Great-circle distance in nautical miles.</summary>
    public static double DistanceNm(GeoPoint a, GeoPoint b)
    {
        double toRad = Math.PI / 180;
        double dLat = (b.Lat - a.Lat) * toRad;
        double dLon = (b.Lon - a.Lon) * toRad;
        double h = Math.Pow(Math.Sin(dLat / 2), 2) +
                   Math.Cos(a.Lat * toRad) * Math.Cos(b.Lat * toRad) *
                   Math.Pow(Math.Sin(dLon / 2), 2);
        // Min caps sqrt(h) at 1 because rounding can push it slightly above 1, where Asin would
        // return NaN.
        return 2 * EarthNm * Math.Asin(Math.Min(1.0, Math.Sqrt(h)));
    }

    /// <summary>Initial bearing in degrees (0–360) from a to b.</summary>
    public static double BearingDeg(GeoPoint a, GeoPoint b)
    {
        double toRad = Math.PI / 180;
        double la1 = a.Lat * toRad, la2 = b.Lat * toRad;
        double dLon = (b.Lon - a.Lon) * toRad;
        double y = Math.Sin(dLon) * Math.Cos(la2);
        double x = Math.Cos(la1) * Math.Sin(la2) - Math.Sin(la1) * Math.Cos(la2) * Math.Cos(dLon);
        // Atan2 yields -180 to 180 degrees; adding 360 and taking the remainder maps the result to
        // 0–360. For example, -90 becomes 270.
        return (Math.Atan2(y, x) / toRad + 360) % 360;
    }

    /// <summary>Point at nautical distance <paramref name="nm"/> from a toward b (linear blend).</summary>
    public static GeoPoint Toward(GeoPoint a, GeoPoint b, double nm)
    {
        double total = DistanceNm(a, b);
        // Identical points give zero distance; returning a avoids dividing by zero.
        if (total <= 0) return a;
        // Clamping keeps the result between a and b. Asking for 200 NM on a 100 NM leg returns b.
        double f = Math.Clamp(nm / total, 0, 1);
        return new GeoPoint(a.Lat + (b.Lat - a.Lat) * f, a.Lon + (b.Lon - a.Lon) * f);
    }

    /// <summary>Total length of an ordered route, in NM.</summary>
    public static double RouteLengthNm(IReadOnlyList<GeoPoint> route)
    {
        double total = 0;
        for (int i = 1; i < route.Count; i++) total += DistanceNm(route[i - 1], route[i]);
        return total;
    }

    /// <summary>
    /// Position <paramref name="fraction"/> (0–1) along the route by cumulative great-circle leg length.
    /// Returns the point and the fractional segment index it lies on.
    /// </summary>
    public static (GeoPoint Point, double LegIndex) Along(IReadOnlyList<GeoPoint> route, double fraction)
    {
        fraction = Math.Clamp(fraction, 0, 1);
        double total = RouteLengthNm(route);
        // A route with fewer than two points, or one of zero length, returns its first point at
        // segment index 0.
        if (route.Count < 2 || total <= 0) return (route[0], 0);

        double target = total * fraction;
        double acc = 0;
        for (int i = 1; i < route.Count; i++)
        {
            double leg = DistanceNm(route[i - 1], route[i]);
            // The last segment is always taken, so rounding in the accumulated sum cannot run past
            // the end. Example: with segments of 30 and 70 NM, a fraction of 0.5 gives a target of
            // 50. The second segment matches with within = (50-30)/70 ≈ 0.286, giving leg index
            // 1.286.
            if (acc + leg >= target || i == route.Count - 1)
            {
                double within = leg > 0 ? Math.Clamp((target - acc) / leg, 0, 1) : 0;
                var a = route[i - 1];
                var b = route[i];
                return (new GeoPoint(a.Lat + (b.Lat - a.Lat) * within,
                                     a.Lon + (b.Lon - a.Lon) * within), i - 1 + within);
            }
            acc += leg;
        }
        return (route[^1], route.Count - 1);
    }
}
