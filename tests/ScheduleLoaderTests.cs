namespace SimpleFlightTraffic.Core.Tests;

public class ScheduleLoaderTests
{
    [Fact]
    public void Load_reads_a_schedule_json_with_its_plans_folder()
    {
        using var dir = new TempDir();
        var path = Sample.Write(dir, Sample.Json());

        var pkg = ScheduleLoader.Load(path, Path.Combine(dir.Path, "extract"));

        Assert.Equal("Test traffic", pkg.Name);
        Assert.Equal(3, pkg.Airports.Count);
        var s = Assert.Single(pkg.Schedules);
        Assert.Equal(("G-ABCD", "Airbus A320 Neo Asobo", 1440, 450d), (s.Registration, s.Title, s.PeriodMinutes, s.CruiseKts));
        Assert.Equal(2, s.Legs.Count);
        var leg = s.Legs[1];
        Assert.Equal(("BA102", "EGKK", "EGLL", 600, 660, "10:00"), (leg.FlightNumber, leg.From, leg.To, leg.DepartCycleMinute, leg.ArriveCycleMinute, leg.DepartLabel));
        Assert.Equal([new GeoPoint(51.1481, -0.1903), new GeoPoint(51.4700, -0.4543)], leg.Route);
        Assert.Equal((202d, 83d), (leg.FromElevFt, leg.ToElevFt));
        Assert.Equal(Path.Combine(dir.Path, "plans", "leg2"), leg.PlanPathNoExt);
    }
}
