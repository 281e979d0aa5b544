/*
 * Computes great-circle distances in nautical miles with the haversine formula and uses them to
 * measure and walk a polyline route of lat/lon points. DistanceNm is the base step: RouteLengthNm
 * sums it over consecutive points, and Along uses both to find the point at a given share of the
 * total distance.
 */
namespace SimpleFlightTraffic.Core;

public static class Geo
{
    /// <summary>
    /// Mean earth radius in nautical miles; every distance scales linearly with it.
    /// </summary>
    private const double EarthNm = 3440.065;
    private const double Deg = Math.PI / 180;

    public static double DistanceNm(GeoPoint a, GeoPoint b)
    {
        var dLat = (b.Lat - a.Lat) * Deg;
        var dLon = (b.Lon - a.Lon) * Deg;
        var h = Math.Pow(Math.Sin(dLat / 2), 2) +
                Math.Cos(a.Lat * Deg) * Math.Cos(b.Lat * Deg) * Math.Pow(Math.Sin(dLon / 2), 2);
        // Min(1, ...) stops rounding from pushing the Asin argument above 1, which would give NaN.
        return 2 * EarthNm * Math.Asin(Math.Min(1, Math.Sqrt(h)));
    }

    public static double RouteLengthNm(IReadOnlyList<GeoPoint> route)
    {
        double total = 0;
        for (int i = 1; i < route.Count; i++) total += DistanceNm(route[i - 1], route[i]);
        return total;
    }

    /// <summary>Position along the route at fraction 0..1 (by distance), plus the fractional segment index.</summary>
    public static (GeoPoint Where, double LegIndex) Along(IReadOnlyList<GeoPoint> route, double fraction)
    {
        fraction = Math.Clamp(fraction, 0, 1);
        var total = RouteLengthNm(route);
        // A one-point or zero-length route returns its first point, so the route must hold at
        // least one point.
        if (route.Count < 2 || total <= 0) return (route[0], 0);
        var target = total * fraction;
        double done = 0;
        for (int i = 1; i < route.Count; i++)
        {
            var seg = DistanceNm(route[i - 1], route[i]);
            // The last-segment check catches a target left just past the summed length by
            // rounding.
            if (done + seg >= target || i == route.Count - 1)
            {
                // Interpolates linearly in lat/lon; e.g. legs of 10 and 30 nm at fraction 0.5 give
                // target 20, t = (20-10)/30 ≈ 0.33, LegIndex ≈ 1.33.
                var t = seg > 0 ? Math.Clamp((target - done) / seg, 0, 1) : 0;
                var a = route[i - 1];
                var b = route[i];
                return (new GeoPoint(a.Lat + (b.Lat - a.Lat) * t, a.Lon + (b.Lon - a.Lon) * t), i - 1 + t);
            }
            done += seg;
        }
        return (route[^1], route.Count - 1);
    }
}

public readonly record struct GeoPoint(double Lat, double Lon);
