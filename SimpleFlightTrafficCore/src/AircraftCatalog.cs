/*
 * Locates installed aircraft for MSFS 2020 or 2024 and turns each aircraft.cfg into catalog rows
 * with cruise speed, maker, model, ICAO type, engine and a helicopter flag. FindPackageRoots reads
 * InstalledPackagesPath from each UserCfg.opt and returns the package folders that exist. Scan
 * walks their SimObjects folders, parses each cfg with ParseCfg and ReadSpecs, then emits one row
 * per fltsim variation. FromSimList joins the simulator's own title/livery list onto those scanned
 * rows by title. Suggest ranks installed titles against a requested one by compact containment or
 * token overlap.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace SimpleFlightTraffic.Core;

/// <summary>Discovery of installed MSFS aircraft: the SimObjects on disk and the sim's own aircraft
/// list, joined on the aircraft.cfg title. Also suggests the nearest installed alternative for a
/// requested title.</summary>
public static partial class AircraftCatalog
{
    /// <summary>Locations UserCfg.opt can live in: the Microsoft Store build keeps it under the
    /// package's LocalCache, everything else in Roaming. The shared machinery behind
    /// <see cref="UserCfgCandidates"/> and <see cref="UserCfgCandidates2024"/>.</summary>
    private static IEnumerable<string> UserCfgCandidatesAt(string local, string roaming, string package, string folder)
    {
        // The Store location is yielded first, so its package roots come first in FindPackageRoots
        // and their aircraft win title clashes in Scan.
        yield return Path.Combine(local, "Packages", package, "LocalCache", "UserCfg.opt");
        yield return Path.Combine(roaming, folder, "UserCfg.opt");
    }

    /// <summary>MSFS 2020's UserCfg.opt locations.</summary>
    public static IEnumerable<string> UserCfgCandidates()
        => UserCfgCandidatesAt(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft.FlightSimulator_8wekyb3d8bbwe", "Microsoft Flight Simulator");

    /// <summary>
    /// Multiline lets ^ match at any line start; only the first matching line is used, and the
    /// quoted path may not contain a quote.
    /// </summary>
    [GeneratedRegex(@"^\s*InstalledPackagesPath\s+""([^""]+)""", RegexOptions.IgnoreCase | RegexOptions.Multiline)]
    private static partial Regex PackagesPathRegex();

    /// <summary>The InstalledPackagesPath value of a UserCfg.opt, or null when the file is missing,
    /// unreadable or has no such line.</summary>
    public static string? ReadPackagesPath(string userCfgPath)
    {
        try
        {
            // A missing file gives null the same way as a read failure, so callers can try every
            // candidate path without checking first.
            if (!File.Exists(userCfgPath))
            {
                return null;
            }
            var match = PackagesPathRegex().Match(File.ReadAllText(userCfgPath));
            return match.Success ? match.Groups[1].Value.Trim() : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>MSFS 2024's UserCfg.opt locations.</summary>
    public static IEnumerable<string> UserCfgCandidates2024()
        => UserCfgCandidatesAt(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft.Limitless_8wekyb3d8bbwe", "Microsoft Flight Simulator 2024");

    /// <summary>Builds catalog rows from the sim's own (title, livery) list, filling in the specs
    /// of the scanned aircraft with the same title. Empty titles and repeated title/livery pairs
    /// are skipped; rows are sorted by title, then livery.</summary>
    public static List<InstalledAircraft> FromSimList(
        IEnumerable<(string Title, string Livery)> entries,
        IEnumerable<InstalledAircraft> scanned,
        ISet<string>? helicopterTitles = null)
    {
        // Titles compare case-insensitively, and TryAdd keeps the first scanned aircraft for a
        // title, matching the first-wins rule in Scan.
        var byTitle = new Dictionary<string, InstalledAircraft>(StringComparer.OrdinalIgnoreCase);
        foreach (var aircraft in scanned)
        {
            byTitle.TryAdd(aircraft.Title, aircraft);
        }
        // The key joins title and livery with a control character, so ("ab","c") and ("a","bc")
        // stay distinct.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var catalog = new List<InstalledAircraft>();
        foreach (var (rawTitle, rawLivery) in entries)
        {
            var title = rawTitle.Trim();
            var livery = rawLivery.Trim();
            if (title.Length == 0 || !seen.Add(title + "\u0001" + livery))
            {
                continue;
            }
            // When no scanned aircraft has this title, specs is null and the row gets empty
            // strings, a null cruise and no helicopter flag unless helicopterTitles names it.
            byTitle.TryGetValue(title, out var specs);
            catalog.Add(new InstalledAircraft(title, specs?.Package ?? "", specs?.Category ?? "", specs?.CfgPath ?? "")
            {
                Livery = livery,
                CruiseKt = specs?.CruiseKt,
                Manufacturer = specs?.Manufacturer ?? "",
                Model = specs?.Model ?? "",
                IcaoType = specs?.IcaoType ?? "",
                Engine = specs?.Engine ?? "",
                IsHelicopter = specs?.IsHelicopter == true || (helicopterTitles != null && helicopterTitles.Contains(title)),
            });
        }
        // The pattern variable lets one lambda fall through to livery only when titles tie,
        // case-insensitively.
        catalog.Sort((a, b) => string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase)
            is var order && order != 0 ? order : string.Compare(a.Livery, b.Livery, StringComparison.OrdinalIgnoreCase));
        return catalog;
    }

    /// <summary>Package folders to scan: Community, Official/OneStore and Official/Steam under the
    /// InstalledPackagesPath of every readable UserCfg.opt, each existing folder once.</summary>
    public static List<string> FindPackageRoots(IEnumerable<string>? userCfgFiles = null)
    {
        var roots = new List<string>();
        // Without an argument only the MSFS 2020 locations are read; MSFS 2024 callers pass
        // UserCfgCandidates2024 here.
        foreach (var cfg in userCfgFiles ?? UserCfgCandidates())
        {
            var packagesPath = ReadPackagesPath(cfg);
            if (packagesPath == null)
            {
                continue;
            }
            foreach (var sub in new[] { "Community", Path.Combine("Official", "OneStore"), Path.Combine("Official", "Steam") })
            {
                var path = Path.Combine(packagesPath, sub);
                // Two UserCfg.opt files that name the same packages path add each subfolder only
                // once; missing subfolders are skipped.
                if (Directory.Exists(path) && !roots.Contains(path, StringComparer.OrdinalIgnoreCase))
                {
                    roots.Add(path);
                }
            }
        }
        return roots;
    }

    /// <summary>
    /// Collects the title values of [fltsim.*] sections, in file order and without exact
    /// duplicates. For example, title = "Cessna 172 Asobo" ; note gives Cessna 172 Asobo.
    /// </summary>
    public static List<string> ParseTitles(string cfgText)
    {
        var titles = new List<string>();
        var inVariation = false;
        foreach (var raw in cfgText.Split('\n'))
        {
            string line = raw.Trim();
            // Every section header resets the flag, so a title key under [general] or any other
            // non-fltsim section is ignored.
            if (line.StartsWith('['))
            {
                inVariation = line.StartsWith("[fltsim.", StringComparison.OrdinalIgnoreCase);
                continue;
            }
            if (!inVariation)
            {
                continue;
            }
            int eq = line.IndexOf('=');
            // eq <= 0 skips lines with no '=' and lines that start with it, which have no key.
            if (eq <= 0 || !string.Equals(line[..eq].Trim(), "title", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            var value = line[(eq + 1)..].Trim();
            // A quoted value runs to the next quote; an unclosed quote just has its quotes
            // trimmed. An unquoted value is cut at ';' but, unlike CfgValue, not at '//'.
            if (value.StartsWith('"'))
            {
                int closing = value.IndexOf('"', 1);
                value = closing > 0 ? value[1..closing] : value.Trim('"');
            }
            else
            {
                int semi = value.IndexOf(';');
                if (semi >= 0)
                {
                    value = value[..semi];
                }
            }
            value = value.Trim();
            // The duplicate check is case-sensitive, so two titles that differ only in case are
            // both kept.
            if (value.Length > 0 && !titles.Contains(value))
            {
                titles.Add(value);
            }
        }
        return titles;
    }

    /// <summary>A key/value value from a cfg line: a quoted value is taken between its quotes;
    /// otherwise a trailing ';' or '//' comment is dropped and stray quotes are trimmed.</summary>
    public static string CfgValue(string raw)
    {
        var value = raw.Trim();
        // Anything after the closing quote is dropped, so "A320 ; x" ; note yields A320 ; x with
        // the semicolon inside the quotes kept.
        if (value.StartsWith('"'))
        {
            int closing = value.IndexOf('"', 1);
            return (closing > 0 ? value[1..closing] : value.Trim('"')).Trim();
        }
        // Both ';' and '//' cut the value, so 250 ; knots // x yields 250.
        int semi = value.IndexOf(';');
        if (semi >= 0)
        {
            value = value[..semi];
        }
        int slash = value.IndexOf("//", StringComparison.Ordinal);
        if (slash >= 0)
        {
            value = value[..slash];
        }
        return value.Trim().Trim('"').Trim();
    }

    /// <summary>Splits a cfg file into its sections in file order, each with its keys. Section
    /// names are lowercased; keys before the first section land in an unnamed one.</summary>
    public static List<(string Name, Dictionary<string, string> Values)> ParseCfg(string text)
    {
        var sections = new List<(string Name, Dictionary<string, string> Values)>();
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var name = "";
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            // Whole-line comments and blank lines never reach the section or key handling.
            if (line.Length == 0 || line.StartsWith(';') || line.StartsWith("//"))
            {
                continue;
            }
            if (line.StartsWith('['))
            {
                int end = line.IndexOf(']');
                // The section being built is stored before the next one starts, so the leading
                // unnamed section is always the first entry, even when empty. Repeated section
                // names become separate entries.
                sections.Add((name, values));
                // A header without ']' takes the rest of the line as its name. Names are
                // lowercased, so Get and the callers must look them up in lowercase.
                name = (end > 0 ? line[1..end] : line[1..]).Trim().ToLowerInvariant();
                values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                continue;
            }
            int eq = line.IndexOf('=');
            if (eq > 0)
            {
                // A repeated key in one section keeps its last value; a line without '=' is
                // ignored.
                values[line[..eq].Trim()] = CfgValue(line[(eq + 1)..]);
            }
        }
        sections.Add((name, values));
        return sections;
    }

    /// <summary>
    /// Returns the first non-empty value of the key across all sections with this exact lowercase
    /// name, or "" if none has one. An empty value in an earlier repeated section falls through to
    /// a later one.
    /// </summary>
    private static string Get(List<(string Name, Dictionary<string, string> Values)> cfg, string section, string key)
    {
        foreach (var (name, values) in cfg)
        {
            if (name == section && values.TryGetValue(key, out string? value) && value.Length > 0)
            {
                return value;
            }
        }
        return "";
    }

    /// <summary>
    /// Takes the first signed decimal run in the text, so "250 knots" gives 250, "1.5e3" gives 1.5,
    /// and text without digits gives null. Parsing is culture-invariant, so '.' is always the
    /// decimal separator.
    /// </summary>
    private static double? Number(string s)
    {
        var match = Regex.Match(s, @"-?\d+(\.\d+)?");
        return match.Success && double.TryParse(match.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value)
            ? value
            : null;
    }

    /// <summary>MSFS engine_type number or lowercase keyword → display name.
    /// Unrecognized values are capitalized as-is.</summary>
    private static string EngineName(string s) => s.Trim().ToLowerInvariant() switch
    {
        "0" or "piston" => "Piston",
        "1" or "jet" or "turbofan" => "Jet",
        "3" or "helo" or "helicopter" or "turboshaft" => "Turboshaft",
        "4" or "rocket" => "Rocket",
        "5" or "turboprop" => "Turboprop",
        "2" or "none" or "" => "",
        var other => char.ToUpperInvariant(other[0]) + other[1..],
    };

    /// <summary>Reads the structured cfgs of one installed aircraft. The cruise speed comes from
    /// flight_model.cfg, else aircraft.cfg; the engine from aircraft.cfg's icao_engine_type, else
    /// engines.cfg, else aircraft.cfg's engine_type.</summary>
    public static FolderSpecs ReadSpecs(string aircraftCfg, string? flightModelCfg, string? enginesCfg)
    {
        var aircraft = ParseCfg(aircraftCfg);
        var flight = flightModelCfg == null ? null : ParseCfg(flightModelCfg);
        var engines = enginesCfg == null ? null : ParseCfg(enginesCfg);

        double? cruise = null;
        if (flight != null)
        {
            // Values outside 30 to 700 are treated as unusable. For example, a flight-model cruise
            // of 0 is rejected and an aircraft.cfg cruise of 140 is taken instead.
            double? v = Number(Get(flight, "reference speeds", "cruise_speed"));
            if (v is >= 30 and <= 700)
            {
                cruise = v;
            }
        }
        if (cruise == null)
        {
            double? v = Number(Get(aircraft, "reference speeds", "cruise_speed"));
            if (v is >= 30 and <= 700)
            {
                cruise = v;
            }
        }
        // Engine sources are tried in order, and the first one that EngineName turns into a
        // non-empty name is used. engine_type 2 or "none" maps to "", so the next source is tried.
        string engine = EngineName(Get(aircraft, "general", "icao_engine_type"));
        if (engine.Length == 0 && engines != null)
        {
            engine = EngineName(Get(engines, "general", "engine_type"));
        }
        if (engine.Length == 0)
        {
            engine = EngineName(Get(aircraft, "general", "engine_type"));
        }
        var engineCount = Number(Get(aircraft, "general", "icao_engine_count"));
        // Only counts of 2 to 8 add a prefix, formatted without decimals, for example "2 × Jet". A
        // count of 1, or none, leaves the name bare.
        if (engine.Length > 0 && engineCount is >= 2 and <= 8)
        {
            engine = $"{engineCount:0} × {engine}";
        }
        // Any one of three signals sets the flag. The rotor pattern matches whole words in section
        // names such as rotor, main_rotor or tail_rotors.0, but not rotorcraft. The fltsim check
        // relies on ParseCfg having lowercased the section names.
        bool isHelicopter = Get(aircraft, "general", "category").Contains("heli", StringComparison.OrdinalIgnoreCase)
            // a rotor section in the flight model, or a rotorcraft role on one of the variations
            || (flight != null && flight.Any(x => Regex.IsMatch(x.Name, "(^|[ _.])(main_|tail_)?rotors?($|[ _.])"))) || aircraft.Any(x => x.Name.StartsWith("fltsim.") && x.Values.TryGetValue("ui_typerole", out string? t) && (t.Contains("rotor", StringComparison.OrdinalIgnoreCase) || t.Contains("heli", StringComparison.OrdinalIgnoreCase)));

        // base_container comes from [variation]; Scan uses it to find the folder whose specs fill
        // the gaps.
        return new FolderSpecs(
            cruise,
            Get(aircraft, "general", "icao_manufacturer"),
            Get(aircraft, "general", "icao_model"),
            Get(aircraft, "general", "icao_type_designator"),
            engine,
            Get(aircraft, "variation", "base_container"),
            isHelicopter);
    }

    /// <summary>fltsim.N sections of an aircraft.cfg — each is one AI title a livery can be requested as.</summary>
    public static List<Variation> ParseVariations(string cfgText)
    {
        var vars = new List<Variation>();
        foreach (var (name, values) in ParseCfg(cfgText))
        {
            // Only the first fltsim section with a given title is kept, compared case-sensitively
            // here; missing ui_manufacturer or ui_type become "".
            if (name.StartsWith("fltsim.") && values.TryGetValue("title", out string? title) && title.Length > 0 && !vars.Any(x => x.Title == title))
            {
                vars.Add(new Variation(title, values.GetValueOrDefault("ui_manufacturer", ""), values.GetValueOrDefault("ui_type", "")));
            }
        }
        return vars;
    }

    /// <summary>
    /// A missing or unreadable file gives null, so a missing flight_model.cfg or engines.cfg just
    /// drops that source in ReadSpecs.
    /// </summary>
    private static string? TryRead(string path)
    {
        try
        {
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>An unresolved "TT:" localization token becomes empty; any other value passes
    /// through unchanged.</summary>
    private static string UiText(string s)
        => s.StartsWith("TT:", StringComparison.OrdinalIgnoreCase) ? "" : s;

    /// <summary>Scans package roots for aircraft.cfg files, parsing each one's structured keys.
    /// Two passes: model specs are read per aircraft folder first, then combined per variation.
    /// A folder whose base_container names another scanned folder takes that folder's specs for
    /// whatever it lacks itself. Keeps the first copy of a title seen.</summary>
    public static List<InstalledAircraft> Scan(IEnumerable<string> roots, CancellationToken ct = default)
    {
        // AttributesToSkip = default stops hidden and system entries from being skipped.
        // IgnoreInaccessible and the depth limit of 6 keep a single bad or deep tree from ending
        // the walk.
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, MaxRecursionDepth = 6, AttributesToSkip = default };
        var cfgs = new List<(string Path, string Pkg, string Cat, string Text, FolderSpecs Model)>();
        var folderSpecs = new Dictionary<string, FolderSpecs>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in roots)
        {
            IEnumerable<string> packageFolders;
            try
            {
                // ToList forces the listing inside the try, so an I/O error skips only this root
                // instead of escaping from the foreach.
                packageFolders = Directory.EnumerateDirectories(root).ToList();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }
            foreach (var packageFolder in packageFolders)
            {
                // Cancellation is checked once per package folder and throws
                // OperationCanceledException out of Scan, discarding any partial results.
                ct.ThrowIfCancellationRequested();
                var simObjects = Path.Combine(packageFolder, "SimObjects");
                if (!Directory.Exists(simObjects))
                {
                    continue;
                }
                IEnumerable<string> cfgFiles;
                try
                {
                    // Materialized for the same reason as the root listing: listing errors skip
                    // only this package.
                    cfgFiles = Directory.EnumerateFiles(simObjects, "aircraft.cfg", options).ToList();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    continue;
                }
                foreach (var cfg in cfgFiles)
                {
                    var text = TryRead(cfg);
                    if (text == null)
                    {
                        continue;
                    }
                    var folder = Path.GetDirectoryName(cfg)!;
                    // A cfg that fails to parse contributes no specs instead of aborting the scan.
                    FolderSpecs folderModel;
                    try
                    {
                        folderModel = ReadSpecs(text, TryRead(Path.Combine(folder, "flight_model.cfg")), TryRead(Path.Combine(folder, "engines.cfg")));
                    }
                    catch (Exception)
                    {
                        // Any exception from parsing falls back to empty specs, so the cfg's
                        // variations are still listed, just without specs.
                        folderModel = FolderSpecs.Empty;
                    }
                    // "SimObjects/<Category>/<folder>/aircraft.cfg"
                    var relative = Path.GetRelativePath(simObjects, cfg).Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    // The first path segment under SimObjects is the category, for example
                    // "Airplanes" from Airplanes\C172\aircraft.cfg.
                    var category = relative[0];
                    cfgs.Add((cfg, Path.GetFileName(packageFolder), category, text, folderModel));
                    if (folderModel.HasAny)
                    {
                        // Keyed by the bare folder name, so the first folder seen with a name wins
                        // even across packages; folders with no specs are never offered as a base.
                        folderSpecs.TryAdd(Path.GetFileName(folder), folderModel); // folder name = base_container tail
                    }
                }
            }
        }
        var catalog = new List<InstalledAircraft>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // This second pass starts only after every folder is read, so a base_container may name a
        // folder scanned later.
        foreach (var (path, pkg, category, text, folderModel) in cfgs)
        {
            // Model specs of the aircraft this folder duplicates, when we have them.
            var model = folderModel;
            if (folderModel.BaseContainer.Length > 0)
            {
                // Only the last path segment is matched: "..\Asobo_C172\" becomes Asobo_C172, and
                // trailing separators are trimmed first so the tail is not empty.
                var parts = folderModel.BaseContainer.TrimEnd('\\', '/').Split('\\', '/');
                var baseName = parts[^1];
                if (folderSpecs.TryGetValue(baseName, out var baseModel))
                {
                    model = folderModel.Over(baseModel);
                }
            }
            foreach (var variation in ParseVariations(text))
            {
                // Titles compare case-insensitively and the first one in root and enumeration
                // order wins, so a later package's copy of a title is dropped along with its
                // specs.
                if (!seen.Add(variation.Title))
                {
                    continue;
                }
                catalog.Add(new InstalledAircraft(variation.Title, pkg, category, path)
                {
                    CruiseKt = model.CruiseKt,
                    Manufacturer = model.Manufacturer.Length > 0 ? model.Manufacturer : UiText(variation.UiManufacturer),
                    Model = model.Model.Length > 0 ? model.Model : UiText(variation.UiType),
                    IcaoType = model.IcaoType,
                    Engine = model.Engine,
                    IsHelicopter = model.IsHelicopter || category.Equals("Rotorcraft", StringComparison.OrdinalIgnoreCase),
                });
            }
        }
        catalog.Sort((a, b) => string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase));
        return catalog;
    }

    /// <summary>Lowercased alphanumeric tokens — distinct, for set-overlap scoring.</summary>
    private static string[] Tokens(string s) =>
        Regex.Split(s.ToLowerInvariant(), "[^a-z0-9]+").Where(t => t.Length > 0).Distinct().ToArray();

    /// <summary>Installed aircraft most similar to a requested title, best first. A candidate whose
    /// letters and digits contain the request's (or the reverse, for requests of at least four)
    /// scores 0.9; otherwise the token overlap (Jaccard), plus 0.3 when one title contains the
    /// other. Scores below 0.25 are dropped; ties go to the shorter title.</summary>
    public static List<string> Suggest(string title, IEnumerable<string> installed, int max = 3)
    {
        // Compact drops everything but letters and digits, so "E-175" and "e175" both become
        // "e175".
        static string Compact(string s) => new string(s.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        var tokens = Tokens(title);
        // A request with no letters or digits returns nothing, since it cannot be scored.
        if (tokens.Length == 0)
            return new List<string>();
        var scored = new List<(string Item, double Score)>();
        var compact = Compact(title);
        foreach (var candidate in installed)
        {
            // Compact containment first: "e175" and "e-175" differ only at token boundaries.
            var candidateCompact = Compact(candidate);
            // Containment is only tried for requests of at least four compact characters, so very
            // short requests like "A3" go through token scoring instead.
            if (compact.Length >= 4 && (candidateCompact.Contains(compact) || compact.Contains(candidateCompact)))
            {
                scored.Add((candidate, 0.9));
                continue;
            }
            var have = Tokens(candidate);
            if (have.Length == 0)
                continue;
            int shared = tokens.Count(have.Contains);
            if (shared == 0)
                continue;
            // For example, "Cessna 172 Skyhawk" against "Cessna 152": one shared token (cessna)
            // out of four in the union gives 0.25, just enough to be kept.
            double score = (double)shared / tokens.Union(have).Count(); // Jaccard
            // Plain containment mostly implies the compact containment above, so this bonus mainly
            // lifts requests under four letters and digits.
            if (candidate.Contains(title, StringComparison.OrdinalIgnoreCase) || title.Contains(candidate, StringComparison.OrdinalIgnoreCase))
            {
                score += 0.3;
            }
            scored.Add((candidate, score));
        }
        // The 0.25 threshold is inclusive. Among equal scores the shorter title comes first, and
        // at most max titles are returned.
        return scored.Where(x => x.Score >= 0.25).OrderByDescending(x => x.Score)
            .ThenBy(x => x.Item.Length) // a plain base title beats the same title with versions/decorations
            .Take(max).Select(x => x.Item).ToList();
    }
}
