/*
 * Tests for AircraftCatalog, built on real files in a TempDir. FindPackageRoots turns UserCfg.opt
 * files into package folders. Scan turns those folders' SimObjects trees into sorted
 * InstalledAircraft records with their specs. FromSimList joins the simulator's own title and
 * livery list onto those records, and Suggest ranks titles near a typed name. Tree builds the one
 * fixture that Scan's test reads; the other tests pass text or lists directly.
 */
namespace SimpleFlightTraffic.Core.Tests;

public class AircraftCatalogTests
{
    [Fact]
    public void FindPackageRoots_lists_the_package_folders_that_each_UserCfg_names_once()
    {
        using var dir = new TempDir();
        var packages = Path.Combine(dir.Path, "MSFS Packages");
        Directory.CreateDirectory(Path.Combine(packages, "Community"));
        Directory.CreateDirectory(Path.Combine(packages, "Official", "Steam"));
        // The path key sits after a braced section and is indented and lowercase. The read value
        // must come back as the bare folder, without its quotes.
        var cfg = dir.Write("UserCfg.opt", $"Version 66\n{{Graphics\n\tPreset Custom\n}}\n  installedpackagespath \"{packages}\"\n");
        var other = dir.Write("Other/UserCfg.opt", "Version 66\n");

        // The file list holds cfg twice and a file that does not exist. The expected result still
        // names each folder once.
        var roots = AircraftCatalog.FindPackageRoots([cfg, other, Path.Combine(dir.Path, "missing.opt"), cfg]);

        Assert.Equal([Path.Combine(packages, "Community"), Path.Combine(packages, "Official", "Steam")], roots);
        Assert.Equal(packages, AircraftCatalog.ReadPackagesPath(cfg));
        Assert.Null(AircraftCatalog.ReadPackagesPath(other));
    }

    /// <summary>Two package folders (Community folders) of aircraft.cfg trees.</summary>
    static (string First, string Second) Tree(TempDir dir)
    {
        // This file puts inline ';' comments after values and uses a "TT:" ui_manufacturer token.
        // Its second FLTSIM section has an unquoted title.
        dir.Write("one/asobo-a320/SimObjects/Airplanes/Asobo_A320/aircraft.cfg", """
            [VERSION]
            major = 1
            [GENERAL]
            icao_type_designator = "A20N"
            icao_manufacturer = "AIRBUS"
            icao_model = "A-320neo"
            icao_engine_type = "Jet"
            icao_engine_count = 2 ; two of them
            [REFERENCE SPEEDS]
            cruise_speed = 300 ; knots
            [FLTSIM.0]
            title = "Airbus A320 Neo Asobo" ; main
            ui_manufacturer = "TT:AIRCRAFT.UI_MANUFACTURER"
            [FLTSIM.1]
            title = Airbus A320 Neo British // livery
            """);
        // This flight model's cruise speed of 450 is expected to win over the 300 in aircraft.cfg.
        dir.Write("one/asobo-a320/SimObjects/Airplanes/Asobo_A320/flight_model.cfg", "[REFERENCE SPEEDS]\ncruise_speed = 450\n");
        dir.Write("one/asobo-c172/SimObjects/Airplanes/C172/aircraft.cfg", """
            [GENERAL]
            category = "airplane"
            [REFERENCE SPEEDS]
            cruise_speed = 124
            [FLTSIM.0]
            title = "Cessna Skyhawk Asobo"
            ui_manufacturer = "TT:ATCCOM.AC_MODEL C172.0.text"
            ui_type = "Skyhawk"
            """);
        dir.Write("one/asobo-c172/SimObjects/Airplanes/C172/flight_model.cfg", "[REFERENCE SPEEDS]\ncruise_speed = 0\n");
        // An engine_type of 0 is expected to come out as "Piston".
        dir.Write("one/asobo-c172/SimObjects/Airplanes/C172/engines.cfg", "[GENERAL]\nengine_type = 0\n");
        dir.Write("one/bell/SimObjects/Airplanes/Bell407/aircraft.cfg", "[FLTSIM.0]\ntitle = \"Bell 407\"\n");
        // Bell407 sits under Airplanes, so only this MAIN_ROTOR section can mark it as a
        // helicopter.
        dir.Write("one/bell/SimObjects/Airplanes/Bell407/flight_model.cfg", "[MAIN_ROTOR]\nradius = 17.5\n");
        dir.Write("one/h135/SimObjects/Rotorcraft/H135/aircraft.cfg", "[FLTSIM.0]\ntitle = \"Airbus H135\"\n");
        // A package without a SimObjects folder is expected to add nothing.
        dir.Write("one/not-aircraft/readme.txt", "no SimObjects here");
        // A second package root. Its livery pack names the A320 folder as base_container, and its
        // second title repeats the first package's A320 title in other letter case; that copy is
        // absent from Scan's expected list.
        dir.Write("two/liveries/SimObjects/Airplanes/A320_Livery_Pack/aircraft.cfg", """
            [VARIATION]
            base_container = "..\Asobo_A320\"
            [FLTSIM.0]
            title = "Airbus A320 Neo Lufthansa"
            [FLTSIM.1]
            title = "airbus a320 neo asobo"
            """);
        return (Path.Combine(dir.Path, "one"), Path.Combine(dir.Path, "two"));
    }

    [Fact]
    public void Scan_reads_each_variation_with_its_specs()
    {
        using var dir = new TempDir();
        var (one, two) = Tree(dir);

        // A root that does not exist is passed to show that Scan tolerates it.
        var found = AircraftCatalog.Scan([one, two, Path.Combine(dir.Path, "missing")]);

        // The results are expected in title order, with the case-only duplicate from the livery
        // pack dropped.
        Assert.Equal(["Airbus A320 Neo Asobo", "Airbus A320 Neo British", "Airbus A320 Neo Lufthansa", "Airbus H135", "Bell 407", "Cessna Skyhawk Asobo"],
            found.Select(a => a.Title));
        // The flight model's cruise speed, the engine and its count; the TT: token is dropped.
        var a320 = found[0];
        // Package is the package folder's name and Category is the SimObjects subfolder. ModelText
        // puts icao_model before the ICAO type in parentheses, and Engine joins the count and the
        // type with " × ".
        Assert.Equal(("asobo-a320", "Airplanes", 450d, "AIRBUS", "A-320neo (A20N)", "2 × Jet", false),
            (a320.Package, a320.Category, a320.CruiseKt, a320.Manufacturer, a320.ModelText, a320.Engine, a320.IsHelicopter));
        // A livery pack takes what it lacks from its base_container.
        var lufthansa = found[2];
        Assert.Equal(("liveries", 450d, "AIRBUS", "2 × Jet"), (lufthansa.Package, lufthansa.CruiseKt, lufthansa.Manufacturer, lufthansa.Engine));
        // The flight model's 0 kt is no cruise speed, so aircraft.cfg's counts; engines.cfg names the engine.
        var c172 = found[5];
        // Manufacturer is empty because only a TT: token was given, and Model comes from ui_type.
        Assert.Equal((124d, "", "Skyhawk", "Piston"), (c172.CruiseKt, c172.Manufacturer, c172.Model, c172.Engine));
        // Rotorcraft by their folder, or by a rotor in the flight model.
        Assert.Equal([false, false, false, true, true, false], found.Select(a => a.IsHelicopter));
    }

    [Fact]
    public void ParseTitles_takes_the_fltsim_titles_once_each()
    {
        // Only FLTSIM sections count, and section and key names match in any case. Quotes protect
        // a ';' while the trailing comment is dropped, the line with no key is skipped, and the
        // repeated "Plain" is kept once.
        var titles = AircraftCatalog.ParseTitles("""
            [GENERAL]
            title = "Not a variation"
            [FLTSIM.0]
            title = "Quoted ; kept" ; comment
            = no key
            [fltsim.1]
            Title = Plain ; comment
            [FLTSIM.2]
            title = Plain
            [FLTSIM.3]
            title = Slashes // stay
            """);

        Assert.Equal(["Quoted ; kept", "Plain", "Slashes // stay"], titles);
    }

    [Fact]
    public void FromSimList_joins_the_scanned_specs_onto_the_sims_own_list()
    {
        // One scanned record supplies the specs for any sim entry whose title matches it.
        var scanned = new List<InstalledAircraft>
        {
            new("Airbus A320 Neo Asobo", "asobo-a320", "Airplanes", "a.cfg") { CruiseKt = 450, Manufacturer = "AIRBUS", Engine = "2 × Jet" },
        };
        // The entries test several cases. Titles and liveries are trimmed, and titles match the
        // scanned record ignoring case. The ("…", "british") pair repeats the earlier one in other
        // case, and the empty title is dropped. Bell 407 is marked as a helicopter through the set
        // passed third.
        var list = AircraftCatalog.FromSimList(
            [("Unknown Jet ", ""), (" airbus a320 neo asobo", "British "), ("Airbus A320 Neo Asobo", "british"), ("", "x"), ("Bell 407", ""), ("Airbus A320 Neo Asobo", "")],
            scanned, new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "bell 407" });

        // The expected order is by title ignoring case, with the livery-less A320 before the
        // British one. An unmatched title keeps only its name.
        Assert.Equal(["Airbus A320 Neo Asobo|450|AIRBUS||2 × Jet", "airbus a320 neo asobo|450|AIRBUS||2 × Jet|British", "Bell 407||||||H", "Unknown Jet||||"],
            list.Select(a => a.ToListLine()));
        Assert.Equal("asobo-a320", list[1].Package);
    }

    [Fact]
    public void Suggest_ranks_near_titles_and_drops_the_far_ones()
    {
        string[] installed = ["Embraer E175 LOT", "Cessna 152", "Embraer E175", "Cessna Citation CJ4 Longitude X", "Airbus A320 Neo Asobo"];

        Assert.Equal(["Embraer E175", "Embraer E175 LOT"], AircraftCatalog.Suggest("E-175", installed));
        Assert.Equal(["Cessna 152"], AircraftCatalog.Suggest("Cessna 172 Skyhawk", installed));
        Assert.Equal(["Airbus A320 Neo Asobo"], AircraftCatalog.Suggest("A320 Neo", installed, max: 1));
        Assert.Empty(AircraftCatalog.Suggest("--", installed));
    }

    [Fact]
    public void InstalledAircraft_text_forms()
    {
        var a320 = new InstalledAircraft("Airbus A320 Neo Asobo", "p", "Airplanes", "c")
        {
            CruiseKt = 447.6, Manufacturer = "AIRBUS", Model = "A-320neo", IcaoType = "A20N", Engine = "2 × Jet", Livery = "British | BA",
        };
        // 447.6 kt rounds to 448. The '|' in the livery becomes " / " so the line keeps its field
        // count; the livery field and the H flag appear only when present.
        Assert.Equal("Airbus A320 Neo Asobo|448|AIRBUS|A-320neo (A20N)|2 × Jet|British / BA", a320.ToListLine());
        // MakeModel puts the manufacturer before ModelText.
        Assert.Equal(("448 kt", "AIRBUS A-320neo (A20N)"), (a320.CruiseText, a320.MakeModel));

        var heli = new InstalledAircraft("Bell 407", "p", "Rotorcraft", "c") { Model = "Bell B407", IcaoType = "B407", IsHelicopter = true };
        // "Bell B407" already holds its ICAO type, and the expected text adds no "(B407)".
        Assert.Equal("Bell 407|||Bell B407|||H", heli.ToListLine());
        // With no cruise speed and no manufacturer, both texts drop the missing part, leaving no
        // stray " kt" or space.
        Assert.Equal(("", "Bell B407"), (heli.CruiseText, heli.MakeModel));
        // With the model emptied, ModelText falls back to the bare ICAO type.
        Assert.Equal("B407", (heli with { Model = "" }).ModelText);
    }
}
