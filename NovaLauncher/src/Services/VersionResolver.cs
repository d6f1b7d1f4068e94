/*
 * Builds the launcher's list of game instances from the folders under a root's "versions"
 * directory, and resolves a version's full JSON description by merging it with the versions it
 * inherits from. ListInstances hands each folder that holds a matching "<id>.json" to DetectInfo.
 * DetectInfo reads that JSON, infers the mod loader and game version from the main class and
 * folder name, and then overlays the launcher's own per-instance metadata file. ResolveChain loads
 * one version and walks its InheritsFrom links through MergeVersion, so that fields the child
 * leaves empty come from its parents. All reads go through the shared case-insensitive JsonOpt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using NovaLauncher.Models;

namespace NovaLauncher.Services;

/// <summary>
/// Scans .minecraft/versions directory and resolves per-instance version data.
/// Supports version inheritance merging.
/// </summary>
public static class VersionResolver
{
    /// <summary>
    /// Every folder and JSON path here is built under this directory.
    /// </summary>
    public static string VersionsDir(string root) => Path.Combine(root, "versions");

    public static List<InstanceInfo> ListInstances(string root)
    {
        var results = new List<InstanceInfo>();
        string dir = VersionsDir(root);
        // A missing versions folder or an unreadable listing gives an empty list rather than an
        // exception.
        if (!Directory.Exists(dir)) return results;

        string[] subdirs;
        try { subdirs = Directory.GetDirectories(dir); }
        catch { return results; }

        foreach (var sd in subdirs)
        {
            string id     = Path.GetFileName(sd);
            // A folder counts as an instance only if it holds a JSON file named after the folder
            // itself, for example versions/1.20.1/1.20.1.json.
            string jpath  = Path.Combine(sd, id + ".json");
            if (!File.Exists(jpath)) continue;
            try
            {
                var inst = DetectInfo(sd, id, jpath);
                if (inst != null) results.Add(inst);
            }
            catch { /* skip invalid */ }
        }

        // Newest first, ordered by the version JSON's last write time, which DetectInfo stores as
        // CreatedTime.
        return results.OrderByDescending(l => l.CreatedTime).ToList();
    }

    /// <summary>
    /// Returns null when the JSON cannot be read or deserialized, and ListInstances then drops that
    /// folder.
    /// </summary>
    private static InstanceInfo DetectInfo(string dir, string id, string jsonPath)
    {
        VersionInfo info;
        try
        {
            string json = File.ReadAllText(jsonPath);
            info = JsonSerializer.Deserialize<VersionInfo>(json, JsonOpt);
            if (info == null) return null;
        }
        catch { return null; }

        string mainClass = info.MainClass ?? "";
        string loaderName = "";
        string loaderVersion = "";

        // The order of the checks matters: "neoforge" contains "forge", so NeoForge must be tested
        // before the plain Forge branch or it would be labelled Forge. Quilt is matched on either
        // the main class or the id, and Fabric on the main class only.
        if (mainClass.Contains("quilt", StringComparison.OrdinalIgnoreCase) ||
            id.Contains("quilt", StringComparison.OrdinalIgnoreCase))
        {
            loaderName    = "Quilt";
            // Quilt ids hold no "forge-" token; the loader library names the version.
            loaderVersion = (info.Libraries ?? new List<LibraryInfo>())
                .FirstOrDefault(l => l.Name.StartsWith("org.quiltmc:quilt-loader:"))?.Name.Split(':')[2] ?? "";
        }
        else if (mainClass.Contains("fabric", StringComparison.OrdinalIgnoreCase))
        {
            loaderName    = "Fabric";
            // Reads the version from the third part of the "net.fabricmc:fabric-loader:<version>"
            // library coordinate.
            loaderVersion = ExtractFabricLoaderVersion(info);
        }
        else if (id.Contains("neoforge", StringComparison.OrdinalIgnoreCase) ||
                 mainClass.Contains("NeoForge", StringComparison.OrdinalIgnoreCase))
        {
            loaderName    = "NeoForge";
            // For example, "neoforge-21.1.77" gives "21.1.77".
            loaderVersion = ExtractForgeLikeVersion(id);
        }
        else if (id.Contains("forge", StringComparison.OrdinalIgnoreCase) || mainClass.Contains("bootstraplauncher", StringComparison.OrdinalIgnoreCase))
        {
            loaderName    = id.Contains("neoforge", StringComparison.OrdinalIgnoreCase) ? "NeoForge" : "Forge";
            loaderVersion = ExtractForgeLikeVersion(id);
        }

        // An InheritsFrom parent is taken as the game version. With no parent, a vanilla id is
        // used as is, and a loader id is parsed, so "1.20.1-forge-47.1.0" gives "1.20.1".
        string gameVersion = info.InheritsFrom ?? (loaderName.IsNullOrEmpty() ? id : GuessGameVersion(id));
        if (loaderName == "Forge" && gameVersion.IsNullOrEmpty())
            gameVersion = id.Split('-').FirstOrDefault() ?? id;
        // GuessGameVersion returns the id unchanged when nothing matches, so an equal result means
        // the guess failed and is retried here.
        if (loaderName == "NeoForge" && (gameVersion.IsNullOrEmpty() || gameVersion == id))
            gameVersion = GuessGameVersion(id);

        var inst = new InstanceInfo
        {
            Id             = id,
            Path           = dir,
            VersionJsonPath = jsonPath,
            GameVersion    = gameVersion,
            LoaderName     = loaderName,
            LoaderVersion  = loaderVersion,
            Icon           = loaderName switch { "Fabric" => "🧵", "Forge" => "🔨", "NeoForge" => "❄️", _ => "🎮" },
            CreatedTime    = File.GetLastWriteTime(jsonPath),
        };

        // Metadata is applied last so that the user's display name and icon win over the detected
        // values.
        return inst.WithMeta(LoadMeta(dir));
    }

    private static InstanceInfo WithMeta(this InstanceInfo inst, InstanceMeta meta)
    {
        if (meta == null)
            return inst;

        inst.DisplayName = meta.DisplayName ?? "";
        // A blank icon in the metadata keeps the loader-based emoji chosen in DetectInfo.
        inst.Icon = string.IsNullOrWhiteSpace(meta.Icon) ? inst.Icon : meta.Icon;
        inst.IsolatedOverride = meta.IsolatedOverride ?? "";
        inst.LastPlayed = meta.LastPlayed;
        return inst;
    }

    public static string MetaPath(InstanceInfo inst)
        => Path.Combine(inst.Path, "nova-meta.json");

    public static InstanceMeta LoadMeta(string dir)
    {
        try
        {
            string path = Path.Combine(dir, "nova-meta.json");
            // Returns null both for a missing file and for one that fails to parse, and WithMeta
            // treats either as no metadata.
            if (!File.Exists(path)) return null;
            return JsonSerializer.Deserialize<InstanceMeta>(File.ReadAllText(path), JsonOpt);
        }
        catch { return null; }
    }

    /// <summary>
    /// Writes the instance's current display name, icon, isolation override and last-played time.
    /// All errors are swallowed, so a failed save leaves the old file or none.
    /// </summary>
    public static void SaveMeta(InstanceInfo inst)
    {
        try
        {
            Directory.CreateDirectory(inst.Path);
            var meta = new InstanceMeta
            {
                DisplayName = inst.DisplayName ?? "",
                Icon = inst.Icon ?? "",
                IsolatedOverride = inst.IsolatedOverride ?? "",
                LastPlayed = inst.LastPlayed,
            };
            // Written with default property naming, and it still reads back through JsonOpt
            // because matching there ignores case.
            File.WriteAllText(MetaPath(inst), JsonSerializer.Serialize(meta, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* meta is optional */ }
    }

    public sealed class InstanceMeta
    {
        public string DisplayName { get; set; } = "";
        public string Icon { get; set; } = "";
        public string IsolatedOverride { get; set; } = "";
        /// <summary>
        /// MinValue stands for "never played" when the file has no value.
        /// </summary>
        public DateTime LastPlayed { get; set; } = DateTime.MinValue;
    }

    static string GuessGameVersion(string id)
    {
        // The last "1.x" or "1.x.y" match wins, so "fabric-loader-0.15.1-1.20.4" gives "1.20.4"
        // rather than an earlier number. A match must not start inside another number, so the
        // "1.0" of "47.1.0" or the "1.1" of "21.1" is not taken.
        var matches = new Regex(@"(?<![\d.])(1\.\d+(\.\d+)?)").Matches(id);
        // With several matches, the last one is returned.
        if (matches.Count > 0) return matches[^1].Groups[1].Value;
        // Covers ids like "neoforge-21.1.77", where the first pattern finds nothing because every
        // "1." is preceded by a digit or dot: the first two numbers give "1.21.1".
        var m = new Regex(@"\[?^neoforge-?(\d+)\.(\d+)").Match(id);
        if (m.Success) return "1." + m.Groups[1].Value + "." + m.Groups[2].Value;
        return id;
    }

    static string ExtractForgeLikeVersion(string id)
    {
        string token = id.ToLowerInvariant().Contains("neoforge") ? "neoforge-" : "forge-";
        int idx = id.IndexOf(token, StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return "";
        // Everything after the token is returned, so "1.20.1-forge-47.1.0" yields "47.1.0". The
        // token is chosen case-insensitively and is searched for without regard to case.
        return id[(idx + token.Length)..];
    }

    internal static string ExtractFabricLoaderVersion(VersionInfo info)
    {
        foreach (var lib in info.Libraries ?? new List<LibraryInfo>())
            if (lib.Name.StartsWith("net.fabricmc:fabric-loader:"))
                return lib.Name.Split(':')[2];
        return "";
    }

    // ------------------- version.json resolution -------------------

    public static string InstanceJsonPath(string root, string id)
        => Path.Combine(VersionsDir(root), id, id + ".json");

    public static VersionInfo LoadVersion(string root, string id)
    {
        try
        {
            string path = InstanceJsonPath(root, id);
            if (!File.Exists(path)) return null;
            // Returns null for a missing file and for malformed JSON alike; callers decide whether
            // that is fatal.
            return JsonSerializer.Deserialize<VersionInfo>(File.ReadAllText(path), JsonOpt);
        }
        catch { return null; }
    }

    /// <summary>Merges required version information recursively by inheritsFrom/jar.</summary>
    public static (VersionInfo info, string jar) ResolveChain(string root, string id)
    {
        var cur = LoadVersion(root, id) ?? throw new FileNotFoundException("版本文件缺失: " + id);
        var info = MergeVersion(root, cur);
        // When no JSON in the chain names a jar, the requested id is used as the jar name.
        return (info, info.Jar ?? id);
    }

    /// <summary>
    /// Recursion first fully merges the parent, so at each level the child is overlaid on an
    /// already-resolved ancestor chain.
    /// </summary>
    private static VersionInfo MergeVersion(string root, VersionInfo cur, int depth = 0)
    {
        // Past a depth of five the version is returned as is, without loading its parent. This
        // also bounds a chain that loops back on itself.
        if (cur.InheritsFrom.IsNullOrEmpty() || depth > 5)
            return cur;

        // A missing parent throws rather than returning a partial version.
        var parent = LoadVersion(root, cur.InheritsFrom) ?? throw new FileNotFoundException("缺少父版本: " + cur.InheritsFrom);
        var mergedParent = MergeVersion(root, parent, depth + 1);

        // Copy child's own properties
        var result = new VersionInfo
        {
            Id = cur.Id,
            InheritsFrom = cur.InheritsFrom,
            MainClass = cur.MainClass ?? mergedParent.MainClass,
            MinecraftArguments = cur.MinecraftArguments ?? mergedParent.MinecraftArguments,
            AssetIndex = cur.AssetIndex ?? mergedParent.AssetIndex,
            Assets = cur.Assets ?? mergedParent.Assets,
            JavaVersion = cur.JavaVersion ?? mergedParent.JavaVersion,
            Jar = cur.Jar.IsNullOrEmpty() ? mergedParent.Jar : cur.Jar,
            Type = cur.Type.IsNullOrEmpty() ? mergedParent.Type : cur.Type,
            Arguments = MergeArguments(mergedParent.Arguments, cur.Arguments),
            Downloads = MergeDownloads(mergedParent.Downloads, cur.Downloads),
            Client = cur.Client ?? mergedParent.Client,
            Logging = cur.Logging ?? mergedParent.Logging,
            ReleaseTime = cur.ReleaseTime ?? mergedParent.ReleaseTime,
            Time = cur.Time ?? mergedParent.Time,
        };

        var libs = new Dictionary<string, LibraryInfo>();
        // Libraries are keyed by name with the parent's first, so a child library with the same
        // name replaces the parent's entry, and duplicate names within one list collapse to the
        // last one.
        foreach (var l in (mergedParent.Libraries ?? new()).Concat(cur.Libraries ?? new()))
            libs[l.Name] = l;
        result.Libraries = libs.Values.ToList();

        return result;
    }

    private static DownloadsInfo MergeDownloads(DownloadsInfo parent, DownloadsInfo child)
    {
        if (parent == null && child == null) return null;
        // Only the Client download entry is carried into the merged result.
        return new DownloadsInfo
        {
            Client = MergeDownloadEntry(parent?.Client, child?.Client),
        };
    }

    private static DownloadEntry MergeDownloadEntry(DownloadEntry parent, DownloadEntry child)
    {
        if (parent == null) return child;
        if (child == null) return parent;
        return new DownloadEntry
        {
            Url = child.Url.IsNullOrEmpty() ? parent.Url : child.Url,
            Path = child.Path ?? parent.Path,
            Sha1 = child.Sha1 ?? parent.Sha1,
            Size = child.Size > 0 ? child.Size : parent.Size,
            Id = child.Id ?? parent.Id,
            Name = child.Name ?? parent.Name
        };
    }

    private static ArgumentsInfo MergeArguments(ArgumentsInfo parent, ArgumentsInfo child)
    {
        if (parent == null && child == null) return null;
        if (parent == null) return child;
        if (child == null) return parent;
        // Parent arguments come before the child's, and both lists are kept in full.
        return new ArgumentsInfo
        {
            Game = (parent.Game ?? new()).Concat(child.Game ?? new()).ToList(),
            Jvm = (parent.Jvm ?? new()).Concat(child.Jvm ?? new()).ToList()
        };
    }

    /// <summary>
    /// Case-insensitive matching lets camelCase keys such as "mainClass" and "inheritsFrom" bind to
    /// the PascalCase properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpt = new()
    { PropertyNameCaseInsensitive = true };
}
