/*
 * Tests that merging a single traffic package returns it unchanged and that merging several joins
 * names, schedules and airports, and that Without returns a new package lacking one schedule while
 * the original keeps all of them.
 */
namespace SimpleFlightTraffic.Core.Tests;

public class TrafficPackageTests
{
    /// <summary>
    /// EGLL sits at zero coordinates so the test can tell which package's copy survives a merge.
    /// </summary>
    static readonly object[] Scotland = [new { icao = "EGPH", lat = 55.95, lon = -3.37, elevationFt = 136 }, new { icao = "EGLL", lat = 0, lon = 0, elevationFt = 0 }];

    [Fact]
    public void Merge_passes_one_package_through_and_joins_several_in_order()
    {
        var south = Flying.Package(Sample.Json([Sample.Schedule("G-AAAA"), Sample.Schedule("G-BBBB")], "South"), "south");
        var north = Flying.Package(Sample.Json([Sample.Schedule("G-CCCC", legs: [Sample.Leg(1, "EGPH", "EGLL", "08:00", 480, "09:20", 560)])], "North", Scotland), "north");

        Assert.Same(south, TrafficPackage.Merge([south]));
        var merged = TrafficPackage.Merge([south, north]);
        Assert.Equal("South + North", merged.Name);
        Assert.Equal(south.Folder, merged.Folder);
        Assert.Equal(["G-AAAA", "G-BBBB", "G-CCCC"], merged.Schedules.Select(s => s.Registration));
        // Airports from both packages are joined by code, and the lowercase lookup below finds its
        // key, so lookups ignore case.
        Assert.Equal(new[] { "EGKK", "EGLL", "EGPH", "EGSS" }, merged.Airports.Keys.Order());
        // The first package's copy of an airport wins.
        Assert.Equal(51.47, merged.Airports["egll"].Lat);
    }

    [Fact]
    public void Without_drops_that_schedule_and_keeps_the_rest()
    {
        // Two schedules share a registration, so dropping one must still leave the other.
        var pkg = Flying.Package(Sample.Json([Sample.Schedule("G-AAAA"), Sample.Schedule("G-AAAA"), Sample.Schedule("G-BBBB")]));

        var less = pkg.Without(pkg.Schedules[1]);

        Assert.Equal([pkg.Schedules[0], pkg.Schedules[2]], less.Schedules);
        Assert.Equal((pkg.Name, pkg.Folder), (less.Name, less.Folder));
        // The new package reuses the same airport dictionary instance.
        Assert.Same(pkg.Airports, less.Airports);
        Assert.Equal(3, pkg.Schedules.Count);
    }
}
