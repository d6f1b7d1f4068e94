using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using NovaLauncher.Models;
using NovaLauncher.Services;

namespace NovaLauncher.Services;

/// <summary>
/// 进程内存优化结果
/// </summary>
public readonly record struct MemoryOptimizeResult(
    long BeforeWorkingSet,
    long AfterWorkingSet,
    long ManagedBefore,
    long ManagedAfter)
{
    /// <summary>
    /// Released is clamped at zero, so if the working set grows during the call (before 200 MB,
    /// after 210 MB) it reports 0 rather than a negative figure.
    /// </summary>
    public long Released => Math.Max(0, BeforeWorkingSet - AfterWorkingSet);
}

/// <summary>
/// 当前启动器进程的工作集 / 托管堆清理（用户主动触发，不会自动在后台打扰）
/// </summary>
public static class MemoryOptimizer
{
    /// <summary>
    /// Native entry points for trimming the process working set; Optimize only calls them when
    /// running on Windows.
    /// </summary>
    [DllImport("psapi.dll")]
    private static extern bool EmptyWorkingSet(nint hProcess);

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    /// <summary>
    /// 执行一次清理。可从 UI 线程直接调用（内部很快）
    /// </summary>
    public static MemoryOptimizeResult Optimize()
    {
        // Refresh discards cached process data so WorkingSet64 reads the current value rather than
        // one captured earlier.
        var proc = Process.GetCurrentProcess();
        proc.Refresh();
        long before = proc.WorkingSet64;
        long managedBefore = GC.GetTotalMemory(false);

        // 彻底收集：压缩堆后再收集
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
        // Waiting for finalizers between the two collections lets objects released by finalizers
        // be reclaimed by the second, non-compacting pass.
        GC.WaitForPendingFinalizers();
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: false);

        // EmptyWorkingSet asks Windows to trim pages from the working set; any exception is
        // swallowed so the method still returns the measured values.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            try { EmptyWorkingSet(GetCurrentProcess()); } catch { /* ignore */ }
        }

        // A second Refresh is required, otherwise WorkingSet64 would repeat the figure read before
        // collection and Released would be 0.
        proc.Refresh();
        return new MemoryOptimizeResult(
            before,
            proc.WorkingSet64,
            managedBefore,
            GC.GetTotalMemory(false));
    }

    /// <summary>
    /// Thresholds are binary units (1024³ and 1024²), so 1_572_864 bytes gives "1.5 MB" and 1023
    /// gives "1023 B"; negative values fall through to the bytes branch.
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        if (bytes >= 1_073_741_824L) return $"{bytes / 1_073_741_824.0:0.##} GB";
        if (bytes >= 1_048_576L) return $"{bytes / 1_048_576.0:0.#} MB";
        if (bytes >= 1024L) return $"{bytes / 1024.0:0.#} KB";
        return bytes + " B";
    }
}

// ==================== Mod 冲突/依赖扫描 ====================

public sealed class ModScanResult
{
    /// <summary>文件总数（含 .disabled）</summary>
    public int Total { get; set; }
    /// <summary>
    /// Counts files whose name ends in .disabled; they are included in Total but never opened.
    /// </summary>
    public int Disabled { get; set; }
    public List<string> Duplicates { get; } = [];
    /// <summary>
    /// Each inner list holds the full paths sharing one id in scan order and is what
    /// DisableDuplicates consumes, while Duplicates holds display strings with file names only.
    /// </summary>
    public List<List<string>> DuplicateGroups { get; } = [];
    /// <summary>
    /// Full paths of jars whose metadata conflicts with the instance loader; LoaderMismatch counts
    /// the same entries and DisableMismatched renames them.
    /// </summary>
    public List<string> MismatchedFiles { get; } = [];
    public int LoaderMismatch { get; set; }
    public List<string> MissingDependencies { get; } = [];
    public List<string> Errors { get; } = [];

    public bool HasProblems => Duplicates.Count > 0 || MissingDependencies.Count > 0 || LoaderMismatch > 0 || Errors.Count > 0;

    /// <summary>
    /// Each section is capped (10 duplicates, 12 missing dependencies, 8 errors) and TrimEnd drops
    /// the trailing newline.
    /// </summary>
    public string ToReport()
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"模组总数：{Total}（已停用 {Disabled}）");
        if (LoaderMismatch > 0)
            sb.AppendLine($"加载器不匹配：{LoaderMismatch} 个（当前实例可能加载不了）");
        if (Duplicates.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"重复 Mod ID：");
            foreach (var d in Duplicates.Take(10)) sb.AppendLine("  • " + d);
        }
        if (MissingDependencies.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"缺失依赖：");
            foreach (var d in MissingDependencies.Take(12)) sb.AppendLine("  • " + d);
        }
        if (Errors.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"无法解析的文件：");
            foreach (var d in Errors.Take(8)) sb.AppendLine("  • " + d);
        }
        if (!HasProblems)
            sb.AppendLine().AppendLine("未发现明显冲突或缺失依赖。若游戏仍无法加载 Mod，请查看 latest.log / crash-report。");
        return sb.ToString().TrimEnd();
    }
}

/// <summary>
/// Scan reads each enabled jar's Fabric or Forge metadata into an id map and a dependency set, then
/// resolves duplicates and missing dependencies after the loop; the Disable methods act only on a
/// ModScanResult produced by Scan.
/// </summary>
public static class ModDiagnosticsService
{
    /// <summary>
    /// 扫描实例 mods 目录，识别加载器冲突、重复 mod id、缺失依赖。
    /// </summary>
    public static ModScanResult Scan(InstanceInfo? instance)
    {
        var result = new ModScanResult();
        // With no mods directory the result stays empty, with Total 0 and HasProblems false.
        var modsDir = Core.ModsDirFor(instance);
        if (!Directory.Exists(modsDir)) return result;

        // Accepts .jar files and any file whose extension is .disabled, which also covers
        // .jar.disabled.
        var files = Directory.GetFiles(modsDir)
            .Where(f => Path.GetExtension(f).Equals(".jar", StringComparison.OrdinalIgnoreCase) ||
                        f.EndsWith(".jar.disabled", StringComparison.OrdinalIgnoreCase) ||
                        Path.GetExtension(f).Equals(".disabled", StringComparison.OrdinalIgnoreCase))
            .ToList();

        var ids = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var dependenciesMissing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The loader name is matched by substring later, e.g. "NeoForge" becomes "neoforge", which
        // contains both "forge" and "neo".
        string loaderLower = (instance?.LoaderName ?? "").ToLowerInvariant();

        foreach (var file in files)
        {
            result.Total++;
            // Skipping disabled files means their ids and dependencies affect neither duplicate
            // detection nor missing-dependency resolution.
            if (file.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase)) { result.Disabled++; continue; }

            try
            {
                // Any failure opening the archive or parsing metadata lands in the catch; a
                // mismatch already recorded for that file stays, but its id is not registered.
                using var zip = ZipFile.OpenRead(file);

                // Fabric / Quilt mod
                var fabric = zip.GetEntry("fabric.mod.json");
                // Fabric metadata is checked first and ends with continue, so a jar containing
                // both fabric.mod.json and a mods.toml is treated only as Fabric.
                if (fabric != null)
                {
                    if (loaderLower.Contains("forge") || loaderLower.Contains("neo"))
                    {
                        result.LoaderMismatch++;
                        result.MismatchedFiles.Add(file);
                    }
                    using var fs = fabric.Open();
                    using var doc = System.Text.Json.JsonDocument.Parse(fs);
                    var r = doc.RootElement;
                    // Only a string id is recorded; a jar without one can neither be flagged as a
                    // duplicate nor satisfy another jar's dependency.
                    if (r.TryGetProperty("id", out var idEl) && idEl.ValueKind == System.Text.Json.JsonValueKind.String)
                        AddId(ids, idEl.GetString() ?? "", file);
                    // 依赖
                    if (r.TryGetProperty("depends", out var dep) && dep.ValueKind == System.Text.Json.JsonValueKind.Object)
                    {
                        // Every key of depends is collected regardless of its version range; only
                        // the built-in names are skipped, and resolution against known ids happens
                        // after the loop.
                        foreach (var p in dep.EnumerateObject())
                        {
                            var d = p.Name;
                            if (BuiltInDeps.Contains(d)) continue;
                            dependenciesMissing.Add(d);
                        }
                    }
                    continue;
                }

                // Forge / NeoForge mods.toml
                var forgeToml = zip.GetEntry("META-INF/neoforge.mods.toml") ?? zip.GetEntry("META-INF/mods.toml");
                // neoforge.mods.toml is tried before mods.toml, so only one of the two is read per
                // jar.
                if (forgeToml != null)
                {
                    if (loaderLower.Contains("fabric") || loaderLower.Contains("quilt"))
                    {
                        result.LoaderMismatch++;
                        result.MismatchedFiles.Add(file);
                    }
                    using var sr = new StreamReader(forgeToml.Open());
                    var content = sr.ReadToEnd();
                    var mm = TomlModId.Match(content);
                    if (mm.Success) AddId(ids, mm.Groups[1].Value, file);

                    // 依赖块（多段）
                    foreach (Match block in TomlDepBlock.Matches(content))
                    {
                        // Each match spans from a [[dependencies.x]] header to the next line
                        // starting with [[ or the end of the file.
                        var inner = block.Groups[1].Value;
                        var mand = TomlMandatory.Match(inner);
                        // Only blocks with mandatory = true count; a block with mandatory = false
                        // or no mandatory line is skipped.
                        if (!mand.Success || !mand.Groups[1].Value.Equals("true", StringComparison.OrdinalIgnoreCase)) continue;
                        var did = TomlDepId.Match(inner);
                        if (did.Success && !BuiltInDeps.Contains(did.Groups[1].Value))
                            dependenciesMissing.Add(did.Groups[1].Value);
                    }
                }
            }
            catch (Exception ex)
            {
                result.Errors.Add(Path.GetFileName(file) + "：" + ex.Message);
            }
        }

        // 重复 id
        foreach (var (id, paths) in ids)
        {
            // An id present in more than one enabled jar, e.g. "sodium" in a.jar and b.jar, yields
            // "sodium - a.jar / b.jar".
            if (paths.Count > 1)
            {
                result.Duplicates.Add($"{id} - " + string.Join(" / ", paths.Select(Path.GetFileName)));
                result.DuplicateGroups.Add(paths);
            }
        }

        // 缺失依赖（排除自己提供的 id）
        foreach (var dep in dependenciesMissing)
        {
            // A dependency is reported only if no scanned jar declared that id; the dictionary
            // comparer makes this case-insensitive.
            if (!ids.ContainsKey(dep)) result.MissingDependencies.Add(dep);
        }

        // Sorting Duplicates leaves DuplicateGroups in scan order, so the two lists need not line
        // up by index.
        result.Duplicates.Sort(StringComparer.OrdinalIgnoreCase);
        result.MissingDependencies.Sort(StringComparer.OrdinalIgnoreCase);
        return result;
    }

    /// <summary>
    /// Renames each mismatched file with a .disabled suffix so a later Scan counts it as disabled;
    /// per-file failures are swallowed and the return value counts only successful moves.
    /// </summary>
    public static int DisableMismatched(ModScanResult result)
    {
        int count = 0;
        foreach (var f in result.MismatchedFiles)
        {
            try
            {
                if (!File.Exists(f)) continue;
                var target = f + ".disabled";
                // On a name clash the current ticks are inserted, e.g. a.jar becomes
                // a.jar.<ticks>.disabled, which still ends in .disabled.
                if (File.Exists(target)) target = f + "." + DateTime.Now.Ticks + ".disabled";
                File.Move(f, target);
                count++;
            }
            catch { }
        }
        return count;
    }

    public static int DisableDuplicates(ModScanResult result)
    {
        int count = 0;
        // The kept file is whichever path Directory.GetFiles listed first during Scan.
        foreach (var group in result.DuplicateGroups)
        {
            // 保留第一个，禁用其余
            foreach (var f in group.Skip(1))
            {
                try
                {
                    if (!File.Exists(f)) continue;
                    var target = f + ".disabled";
                    if (File.Exists(target)) target = f + "." + DateTime.Now.Ticks + ".disabled";
                    File.Move(f, target);
                    count++;
                }
                catch { }
            }
        }
        return count;
    }

    /// <summary>
    /// Blank or whitespace ids are ignored; the list is created on first sight of an id.
    /// </summary>
    private static void AddId(Dictionary<string, List<string>> ids, string id, string file)
    {
        if (string.IsNullOrWhiteSpace(id)) return;
        if (!ids.TryGetValue(id, out var list)) ids[id] = list = [];
        list.Add(file);
    }

    private static readonly Regex TomlModId = new("^\\s*modId\\s*=\\s*\"([^\"]+)\"", RegexOptions.Multiline | RegexOptions.Compiled);
    /// <summary>
    /// (?ms) lets ^ match at each line start and . cross newlines; the lazy capture stops at the
    /// lookahead for the next [[ line or \z.
    /// </summary>
    private static readonly Regex TomlDepBlock = new("(?ms)^\\s*\\[\\[dependencies\\.[^\\]]+\\]\\]\\s*(.*?)(?=^\\s*\\[\\[|\\z)", RegexOptions.Compiled);
    private static readonly Regex TomlDepId = new("^\\s*modId\\s*=\\s*\"([^\"]+)\"", RegexOptions.Multiline | RegexOptions.Compiled);
    /// <summary>
    /// IgnoreCase lets "True" match, and the caller's comparison is also case-insensitive.
    /// </summary>
    private static readonly Regex TomlMandatory = new("^\\s*mandatory\\s*=\\s*(true|false)", RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Minecraft / 加载器自身不算缺失 mod
    private static readonly HashSet<string> BuiltInDeps = new(StringComparer.OrdinalIgnoreCase)
    {
        "minecraft", "java", "fabricloader", "fabric", "forge", "neoforge",
        "quilt_loader", "quilt", "minecraftforge", "javafml", "lowcodefml", "mixinextras"
    };
}
