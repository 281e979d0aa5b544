using System.Text.RegularExpressions;

namespace SimpleFlightTraffic.Core;

/// <summary>One simulator aircraft (one [FLTSIM.n] section), as offered to the user.</summary>
public sealed record InstalledAircraft(string Title, string Package, string Category, string CfgPath);

/// <summary>
/// Reads the aircraft the sim has installed from UserCfg.opt + the package folders. Works for the
/// Store/UWP, Steam and any custom packages path; per-user and nothing is written.
/// </summary>
public static partial class AircraftCatalog
{
    /// <summary>Candidate UserCfg.opt locations (Store sandbox first, then the classic folder).</summary>
    public static IEnumerable<string> UserCfgCandidates()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        yield return Path.Combine(local, "Packages", "Microsoft.FlightSimulator_8wekyb3d8bbwe",
            "LocalCache", "UserCfg.opt");
        yield return Path.Combine(roaming, "Microsoft Flight Simulator", "UserCfg.opt");
    }

    [GeneratedRegex("^\\s*InstalledPackagesPath\\s+\"([^\"]+)\"",
        RegexOptions.Multiline | RegexOptions.IgnoreCase)]
    private static partial Regex PackagesPathRegex();

    /// <summary>The packages root from UserCfg.opt text, or null if absent.</summary>
    public static string? ReadPackagesPath(string userCfgPath)
    {
        try
        {
            if (!File.Exists(userCfgPath)) return null;
            var m = PackagesPathRegex().Match(File.ReadAllText(userCfgPath));
            return m.Success ? m.Groups[1].Value.Trim() : null;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// The aircraft package content folders, from the packages root: Community plus the Official
    /// store packages (OneStore and Steam).
    /// </summary>
    public static List<string> FindPackageRoots(IEnumerable<string>? userCfgFiles = null)
    {
        var roots = new List<string>();
        foreach (var file in userCfgFiles ?? UserCfgCandidates())
        {
            var packages = ReadPackagesPath(file);
            if (packages is null) continue;
            foreach (var candidate in new[]
                     {
                         "Community", Path.Combine("Official", "OneStore"), Path.Combine("Official", "Steam"),
                     })
            {
                var dir = Path.Combine(packages, candidate);
                if (Directory.Exists(dir) && !roots.Contains(dir, StringComparer.OrdinalIgnoreCase))
                    roots.Add(dir);
            }
        }
        return roots;
    }

    /// <summary>
    /// The [fltsim.*] titles in an aircraft.cfg, file order, deduplicated; no parsing that can
    /// fail. A section without a title is simply skipped.
    /// </summary>
    public static List<string> ParseTitles(string cfgText)
    {
        var titles = new List<string>();
        var inFltsim = false;
        foreach (var raw in cfgText.Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith('['))
            {
                inFltsim = line.StartsWith("[fltsim.", StringComparison.OrdinalIgnoreCase);
                continue;
            }
            if (!inFltsim) continue;
            var eq = line.IndexOf('=');
            if (eq <= 0 || !line[..eq].Trim().Equals("title", StringComparison.OrdinalIgnoreCase)) continue;
            var value = line[(eq + 1)..].Trim();
            if (value.StartsWith('"'))
            {
                var end = value.IndexOf('"', 1);
                value = end > 0 ? value[1..end] : value.Trim('"');
            }
            else
            {
                var semi = value.IndexOf(';');
                if (semi >= 0) value = value[..semi];
            }
            value = value.Trim();
            if (value.Length > 0 && !titles.Contains(value)) titles.Add(value);
        }
        return titles;
    }

    /// <summary>
    /// Every aircraft installed under the given package roots, sorted by title. A package may
    /// hold several aircraft; each title is its own entry.
    /// </summary>
    public static List<InstalledAircraft> Scan(IEnumerable<string> roots,
        CancellationToken ct = default)
    {
        var installed = new List<InstalledAircraft>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var searchOptions = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            MaxRecursionDepth = 6,
            AttributesToSkip = FileAttributes.None,
        };
        foreach (var root in roots)
        {
            IEnumerable<string> packages;
            try { packages = Directory.EnumerateDirectories(root).ToList(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            foreach (var package in packages)
            {
                ct.ThrowIfCancellationRequested();
                var simObjects = Path.Combine(package, "SimObjects");
                if (!Directory.Exists(simObjects)) continue;
                IEnumerable<string> cfgs;
                try { cfgs = Directory.EnumerateFiles(simObjects, "aircraft.cfg", searchOptions).ToList(); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
                foreach (var cfg in cfgs)
                {
                    string text;
                    try { text = File.ReadAllText(cfg); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
                    var category = Path.GetRelativePath(simObjects, cfg)
                        .Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)[0];
                    foreach (var title in ParseTitles(text))
                        if (seen.Add(title))
                            installed.Add(new InstalledAircraft(title, Path.GetFileName(package), category, cfg));
                }
            }
        }
        installed.Sort((a, b) => string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase));
        return installed;
    }

    // --- matching (pure; testable) ---

    private static string[] Tokens(string s) =>
        System.Text.RegularExpressions.Regex.Split(s.ToLowerInvariant(), "[^a-z0-9]+")
            .Where(t => t.Length > 0).Distinct().ToArray();

    /// <summary>
    /// The installed aircraft considered the same family as a required model: compacted substring
    /// either way scores highest, else shared tokens over all tokens (plus a bonus for a plain
    /// substring); best score first, ties to the shorter title. Empty when nothing is plausibly the same.
    /// </summary>
    public static List<string> Suggest(string title, IEnumerable<string> installed, int max = 3)
    {
        var required = Tokens(title);
        if (required.Length == 0) return new List<string>();
        var compactRequired = Compact(title);
        var scored = new List<(string Title, double Score)>();
        foreach (var have in installed)
        {
            var compactHave = Compact(have);
            if (compactRequired.Length >= 4 && (compactHave.Contains(compactRequired) ||
                compactRequired.Contains(compactHave)))
            {
                scored.Add((have, 0.9));
                continue;
            }
            var haveTokens = Tokens(have);
            if (haveTokens.Length == 0) continue;
            var shared = required.Count(t => haveTokens.Contains(t));
            if (shared == 0) continue;
            var score = (double)shared / required.Union(haveTokens).Count();
            if (have.Contains(title, StringComparison.OrdinalIgnoreCase) ||
                title.Contains(have, StringComparison.OrdinalIgnoreCase))
                score += 0.3;
            scored.Add((have, score));
        }
        return scored.Where(x => x.Score >= 0.25)
                     .OrderByDescending(x => x.Score).ThenBy(x => x.Title.Length)
                     .Take(max).Select(x => x.Title).ToList();

        static string Compact(string s) => new(s.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
    }
}
