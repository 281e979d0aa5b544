/*
 * Deletes one aircraft's schedule from a plain JSON file or from the schedule.json entry of a zip.
 * RemoveSchedule reads the text and passes it to Remove. It writes back only when Remove returns
 * new text, so a null result leaves the file as it was.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SimpleFlightTraffic.Core;

/// <summary>Edits the flights in a schedule as plain text: the JSON is read, changed, and written
/// straight back.</summary>
public static class PackageEditor
{
    /// <summary>Removes the schedule whose registration, first-leg origin and first-leg departure
    /// cycle minute match. Returns false when there is no such schedule.</summary>
    public static bool RemoveSchedule(string packagePath, string registration, string from, int departCycleMinute)
    {
        if (packagePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            // Rewrite the schedule entry inside the zip and leave the other entries as they are.
            using ZipArchive zip = ZipFile.Open(packagePath, ZipArchiveMode.Update);
            // Matches on the entry's file name alone, so the first schedule.json in any folder of
            // the zip is used.
            ZipArchiveEntry? entry = zip.Entries.FirstOrDefault(e => e.Name.Equals("schedule.json", StringComparison.OrdinalIgnoreCase));
            if (entry == null) return false;
            string text;
            using (var reader = new StreamReader(entry.Open())) text = reader.ReadToEnd();
            string? updated = Remove(text, registration, from, departCycleMinute);
            if (updated == null) return false;
            string fullName = entry.FullName;
            // The old entry is deleted and a fresh one is created under the same full path, so the
            // new text replaces the old bytes and stays in the same folder inside the zip.
            entry.Delete();
            using var writer = new StreamWriter(zip.CreateEntry(fullName).Open());
            writer.Write(updated);
            return true;
        }
        string? edited = Remove(File.ReadAllText(packagePath), registration, from, departCycleMinute);
        if (edited == null) return false;
        File.WriteAllText(packagePath, edited);
        return true;
    }

    private static string? Remove(string json, string registration, string from, int departCycleMinute)
    {
        JsonNode? root = JsonNode.Parse(json);
        if (root?["schedules"] is not JsonArray schedules) return null;
        for (int i = 0; i < schedules.Count; i++)
        {
            JsonNode? schedule = schedules[i];
            // A schedule is identified by its registration plus the origin and departure minute of
            // its first leg, so two schedules for one tail are told apart by where and when they
            // start.
            JsonNode? leg = schedule?["legs"]?.AsArray().FirstOrDefault();
            if (schedule == null || leg == null) continue;
            bool sameTail = string.Equals((string?)schedule["registration"], registration, StringComparison.OrdinalIgnoreCase);
            bool sameFrom = string.Equals((string?)leg["from"], from, StringComparison.OrdinalIgnoreCase);
            // A missing cycleMinute gives null, which never equals the requested minute.
            int? depart = (int?)leg["depart"]?["cycleMinute"];
            if (!sameTail || !sameFrom || depart != departCycleMinute) continue;
            // Only the first match is removed, and the whole tree is written out indented, so the
            // original formatting is not kept.
            schedules.RemoveAt(i);
            return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        }
        return null;
    }
}
