using System.Text.RegularExpressions;
using NovaLauncher.Models;

namespace NovaLauncher.Services;

/// <summary>
/// Determines the Java major version a Minecraft version needs: taken from the version
/// metadata when present, otherwise derived from the version id (Java 25 for 26.x and
/// snapshots that use the 26.x numeric scheme).
/// </summary>
public static class JavaRequirement
{
    public static int Resolve(VersionInfo? merged, string versionId)
    {
        // Metadata with a positive major version always wins over anything derived from the id.
        if (merged?.JavaVersion?.MajorVersion is int j && j > 0)
            return j;
        // The id is only consulted when the metadata has no javaVersion block at all; a block
        // whose major is missing falls through to the id.
        if (merged?.JavaVersion == null && !string.IsNullOrEmpty(versionId))
        {
            var b = FromVersionId(versionId);
            if (b > 0)
                return b;
        }
        return merged?.JavaVersion?.MajorVersion ?? FromVersionId(versionId);
    }

    public static int FromVersionId(string? versionId)
    {
        if (string.IsNullOrWhiteSpace(versionId))
            return 8;
        var v = versionId.Trim();
        // Snapshot ids look like "26.2-snapshot-3" or a dated snapshot; scan for a
        // Minecraft-style fragment (1.x or 2x.x) and ignore other digit groups.
        var m = FirstMcFragment(v);
        // No fragment found, e.g. "b1.7.3" where "1.7" follows a letter, falls back to 21.
        if (string.IsNullOrEmpty(m))
            return 21;
        var parts = m.Split('.');
        if (!int.TryParse(parts[0], out var mj))
        {
            if (Regex.IsMatch(m, @"^(\d{2})\.") && int.TryParse(m.Split('.')[0], out var yy) && yy >= 26)
                return 25;
            return 21;
        }
        if (mj == 1)
        {
            if (parts.Length > 1 && int.TryParse(parts[1], out var min))
            {
                if (min >= 21) return 21; // 1.21+
                // 1.18, 1.19 and 1.20 up to 1.20.4 map to 17; 1.20.5 and 1.20.6 need 21.
                if (min >= 18) return min == 20 && parts.Length > 2 && int.TryParse(parts[2], out var patch) && patch >= 5 ? 21 : 17;
                if (min == 17) return 16;
                return 8;
            }
            return 8;
        }
        if (mj >= 26)
            return 25;
        // Two-digit majors below 26 map to 21.
        if (mj >= 21)
            return 21;
        return 21;
    }

    private static string FirstMcFragment(string id)
    {
        // e.g. "26.2-snapshot-3", "26.2", "1.21.5-pre1"
        var m = Regex.Match(id, @"(?:^|[\s\-_])(1\.\d+(?:\.\d+)?)|(?:^|[\s\-_])(\d{2}(?:\.\d+)+)");
        if (!m.Success)
            return "";
        return m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
    }
}
