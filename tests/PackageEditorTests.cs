/*
 * Checks that PackageEditor.RemoveSchedule deletes exactly one schedule from a schedule.json,
 * whether the file is bare or inside a zip. The schedule is picked by registration, first
 * departure airport and cycle minute. Each test writes the package into a TempDir, edits it, then
 * reads it back with ScheduleLoader or as raw text.
 */
using System.IO.Compression;

namespace SimpleFlightTraffic.Core.Tests;

public class PackageEditorTests
{
    /// <summary>
    /// Both schedules are G-ABCD and both depart at minute 480. The default one starts at EGLL and
    /// the added one at EGKK, so only the airport tells them apart.
    /// </summary>
    static readonly string Two = Sample.Json([Sample.Schedule("G-ABCD"), Sample.Schedule("G-ABCD", legs: [Sample.Leg(1, "EGKK", "EGLL", "08:00", 480, "09:00", 540)])]);

    [Fact]
    public void RemoveSchedule_deletes_the_schedule_that_starts_there_then_from_a_schedule_json()
    {
        using var dir = new TempDir();
        var path = Sample.Write(dir, Two);

        // A lower-case registration and airport still match, and the schedule that starts at EGKK
        // goes, leaving the EGLL one.
        Assert.True(PackageEditor.RemoveSchedule(path, "g-abcd", "egkk", 480));

        var pkg = ScheduleLoader.Load(path, dir.Path);
        Assert.Equal("EGLL", Assert.Single(pkg.Schedules).Legs[0].From);
    }

    [Fact]
    public void RemoveSchedule_rewrites_the_schedule_json_inside_a_zip()
    {
        using var dir = new TempDir();
        using var source = new TempDir();
        Sample.Write(source, Two, "pkg");
        var zip = Path.Combine(dir.Path, "traffic.zip");
        ZipFile.CreateFromDirectory(source.Path, zip);

        Assert.True(PackageEditor.RemoveSchedule(zip, "G-ABCD", "EGLL", 480));

        var pkg = ScheduleLoader.Load(zip, Path.Combine(dir.Path, "extract"));
        Assert.Equal("EGKK", Assert.Single(pkg.Schedules).Legs[0].From);
        using var archive = ZipFile.OpenRead(zip);
        // The rewritten zip keeps both plan entries and holds schedule.json once. Backslashes
        // become slashes so the check does not depend on the separator stored in the zip.
        Assert.Equal(["pkg/plans/leg1.pln", "pkg/plans/leg2.pln", "pkg/schedule.json"], archive.Entries.Select(e => e.FullName.Replace('\\', '/')).Order());
    }

    /// <summary>
    /// Each row differs from a real schedule in one key only: registration, airport or minute.
    /// </summary>
    [Theory]
    [InlineData("G-ZZZZ", "EGLL", 480)]
    [InlineData("G-ABCD", "EGSS", 480)]
    [InlineData("G-ABCD", "EGLL", 481)]
    public void RemoveSchedule_leaves_the_file_as_it_was_when_nothing_matches(string registration, string from, int minute)
    {
        using var dir = new TempDir();
        var path = Sample.Write(dir, Two);

        Assert.False(PackageEditor.RemoveSchedule(path, registration, from, minute));
        // With no match the method returns false and the text stays byte-for-byte as written.
        Assert.Equal(Two, File.ReadAllText(path));
    }
}
