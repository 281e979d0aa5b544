using System.Text.RegularExpressions;

namespace SimpleFlightTraffic.Core;

public sealed partial class Scanner
{
    // The quoted value of an "InstalledPackagesPath" line, any leading
    // indent, case-insensitive.
    [GeneratedRegex(@"^\s*InstalledPackagesPath\s+""([^""]+)""", RegexOptions.IgnoreCase | RegexOptions.Multiline)]
    private static partial Regex InstalledPackagesPathRegex();
}
