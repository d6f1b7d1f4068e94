/*
 * Keeps zip snapshots of a game instance folder with a JSON index, checks a resolved version for
 * missing files and a usable Java, and fetches the version list. VersionDiagnostics.DiagnoseAsync
 * returns DiagIssue entries plus the merged version. RepairAsync takes both back, snapshots the
 * instance through VersionBackupService.Backup, downloads the jobs that CollectDownloadJobsAsync
 * gathers, and installs Java when needed. Backup, Restore and ListFor share index.json, which Load
 * and Save read and rewrite whole. VersionManifestService tries two manifest sources in turn and
 * returns the first body that parses.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using NovaLauncher.Models;

namespace NovaLauncher.Services;

// =============================================================================
// 快照与回滚
// =============================================================================
public static class VersionBackupService
{
    /// <summary>
    /// The index sits in the same folder as the zips that Backup writes, nova-backups/versions
    /// under the game root.
    /// </summary>
    static string IndexPath(string gameRoot) => Path.Combine(gameRoot, "nova-backups", "versions", "index.json");
    /// <summary>
    /// Load and Save share these options so a record round-trips, fields included, and reads ignore
    /// property-name case.
    /// </summary>
    static readonly JsonSerializerOptions JsonOpt = new()
        { WriteIndented = true, PropertyNameCaseInsensitive = true, IncludeFields = true };

    /// <summary>
    /// There are three outcomes: a missing index gives an empty list, a corrupt one also gives an
    /// empty list, and an unreadable one gives null, which callers treat as "do not save".
    /// </summary>
    static List<VersionBackupRecord>? Load(string gameRoot)
    {
        try
        {
            string p = IndexPath(gameRoot);
            if (!File.Exists(p)) return new();
            // A parse failure yields an empty list. The next Save then overwrites the index with
            // only what that caller adds.
            return JsonSerializer.Deserialize<List<VersionBackupRecord>>(File.ReadAllText(p), JsonOpt) ?? new();
        }
        // An index that exists but can't be read, e.g. while locked, gives null, so no Save
        // writes over the records it holds.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
        catch { return new(); }
    }

    static bool Save(string gameRoot, List<VersionBackupRecord> list)
    {
        // A failed write returns false, and Backup then reports the backup as failed.
        try { Directory.CreateDirectory(Path.GetDirectoryName(IndexPath(gameRoot))!); File.WriteAllText(IndexPath(gameRoot), JsonSerializer.Serialize(list, JsonOpt)); return true; }
        catch { return false; }
    }

    /// <summary>
    /// A null from Load becomes an empty list here, since listing only reads. Records whose zip is
    /// gone from disk are left out of the result but not removed from the index, and the newest
    /// comes first.
    /// </summary>
    public static List<VersionBackupRecord> ListFor(string gameRoot, string instanceId) =>
        (Load(gameRoot) ?? new()).Where(r => r.InstanceId == instanceId && File.Exists(r.ZipPath)).OrderByDescending(r => r.CreatedAt).ToList();

    /// <summary>
    /// Each name is matched case-insensitively against the first segment of a file's path relative
    /// to the instance folder. "natives/x.dll" has top "natives" and is skipped, and so is a
    /// root-level file named "logs".
    /// </summary>
    static readonly string[] ExcludedDirs = { "natives", "logs", "crash-reports", "nova-backups", "jigsaw-reports" };
    /// <summary>
    /// These are compared to the bare file name, so a latest.log in any subfolder is skipped too.
    /// </summary>
    static readonly string[] ExcludedFiles = { "hs_err_pid.log", "debug.log", "latest.log" };

    /// <summary>备份单个实例（zip）。排除日志/崩溃报告等，避免备份膨胀。</summary>
    public static string Backup(string gameRoot, string instanceId, string note = "")
    {
        try
        {
            string src = Path.Combine(VersionResolver.VersionsDir(gameRoot), instanceId);
            // A missing instance folder returns "" with no zip written. Every failure path reports
            // "" rather than throwing.
            if (!Directory.Exists(src)) return "";
            string dir = Path.Combine(gameRoot, "nova-backups", "versions");
            Directory.CreateDirectory(dir);
            // Names carry the local time to the second. ZipArchiveMode.Create fails on an existing
            // file, so a second backup of the same instance within one second throws, and Backup
            // returns "".
            string zip = Path.Combine(dir, $"{instanceId}_{DateTime.Now:yyyyMMdd-HHmmss}.zip");
            using (var za = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                foreach (string f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
                {
                    string rel = PathCompat.GetRelativePath(src, f);
                    string top = rel.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)[0];
                    if (ExcludedDirs.Contains(top, StringComparer.OrdinalIgnoreCase)) continue; // 排除 natives 等
                    // 排除下载中间态/套娃残留（.nx-download/.nx-meta/.sc.runner 等）
                    if (f.EndsWith(".nx-download") || f.EndsWith(".nx-meta") || f.EndsWith(".sc.runner") || f.EndsWith(".sc.tmp")
                        || f.EndsWith(".git") || f.EndsWith(".b.tmp")) continue;
                    // 排除崩溃日志等
                    if (ExcludedFiles.Contains(Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)) continue;
                    // Entries keep the relative path, so Restore's extraction into the instance
                    // folder recreates the same tree. The suffix tests above use a case-sensitive
                    // EndsWith, unlike the two name lists.
                    za.CreateEntryFromFile(f, rel);
                }
            }

            // FileInfo is read after the using block has closed the archive, so SizeBytes is the
            // final zip length.
            var r = new VersionBackupRecord { InstanceId = instanceId, ZipPath = zip, Note = note, CreatedAt = DateTime.Now,
                SizeBytes = new FileInfo(zip).Length };
            // Reloads the index after the zip is written, so a corrupt index.json starts a fresh
            // list rather than failing the backup. One that can't be read, or written below,
            // fails the backup, and its zip, which no record would list, is removed.
            var all = Load(gameRoot);
            if (all == null) { try { File.Delete(zip); } catch { } return ""; }
            // The new record is added before pruning, so it counts among the five kept. With five
            // older backups, the oldest one's zip is deleted and its record removed. If that zip
            // is already gone or can't be deleted, the error is ignored and the record still goes.
            all.Add(r);
            // 只保留最近 5 份
            foreach (var old in all.Where(x => x.InstanceId == instanceId).OrderByDescending(x => x.CreatedAt).Skip(5).ToList())
            { try { File.Delete(old.ZipPath); } catch { } all.Remove(old); }
            if (!Save(gameRoot, all)) { try { File.Delete(zip); } catch { } return ""; }
            return zip;
        }
        catch { return ""; }
    }

    /// <summary>
    /// Returns false on a missing zip or any failure. The current instance folder is never deleted;
    /// it is moved to nova-trash under "bak-", the instance id and the time.
    /// </summary>
    public static bool Restore(string gameRoot, VersionBackupRecord record)
    {
        try
        {
            if (!File.Exists(record.ZipPath)) return false;
            string dest = Path.Combine(VersionResolver.VersionsDir(gameRoot), record.InstanceId);
            // 先把现状备走（原地 move 到 nova-trash），再还原
            string? moved = null;
            // moved stays null when there was no folder to keep, so the rollback below only
            // removes the partial extraction.
            if (Directory.Exists(dest)) { string trash = Path.Combine(gameRoot, "nova-trash"); Directory.CreateDirectory(trash); Directory.Move(dest, moved = Path.Combine(trash, "bak-" + record.InstanceId + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"))); }
            Directory.CreateDirectory(dest);
            // Extraction happens into an empty folder, because any existing one was moved away
            // above. A failed extraction removes the partial folder and moves the old one back.
            try { ZipCompat.ExtractToDirectory(record.ZipPath, dest, true); }
            catch
            {
                try { Directory.Delete(dest, true); if (moved != null) Directory.Move(moved, dest); } catch { }
                // Rethrowing after the rollback lets the outer catch turn the failure into false.
                throw;
            }
            return true;
        }
        catch { return false; }
    }
}

// =============================================================================
// 诊断 + 修复
// =============================================================================
public class DiagIssue
{
    public string Text = "";
    public string FixDesc = "";
    /// <summary>
    /// RepairAsync acts only on issues that have this set and Fixed clear.
    /// </summary>
    public bool AutoFixable;
    /// <summary>
    /// RepairAsync sets this to its overall result for every fixable issue at once, not per item.
    /// </summary>
    public bool Fixed;   // 修复后校验通过
}

public class VersionDiagnostics
{
    private readonly string _root;
    /// <summary>
    /// With null settings the Java scan still runs, but RepairAsync will not download a missing
    /// Java.
    /// </summary>
    private readonly LauncherSettings? _settings;
    private InstanceInfo? _inst;

    public VersionDiagnostics(string gameRoot, LauncherSettings? settings = null)
    { _root = gameRoot; _settings = settings; }

    /// <summary>
    /// Stores the instance and returns the same object, so the call can be chained after the
    /// constructor.
    /// </summary>
    public VersionDiagnostics WithInstance(InstanceInfo inst)
    {
        _inst = inst;
        return this;
    }

    /// <summary>
    /// The two early returns give a null merged version. Otherwise every check runs, and merged is
    /// returned alongside the issues for RepairAsync and CollectDownloadJobsAsync.
    /// </summary>
    public async Task<(List<DiagIssue> issues, VersionInfo? merged)> DiagnoseAsync(string versionId, CancellationToken ct = default)
    {
        var issues = new List<DiagIssue>();
        VersionInfo? merged = null;

        // version.json 缺失 → 实例没装过（可告知用户重装）
        string jsonP = VersionResolver.InstanceJsonPath(_root, versionId);
        if (!File.Exists(jsonP))
        {
            issues.Add(new DiagIssue { Text = "版本 JSON 缺失（无法解析该实例）", FixDesc = "需重装实例" });
            return (issues, null);
        }

        // Any exception from ResolveChain becomes an issue that carries the exception message.
        try { (merged, _) = VersionResolver.ResolveChain(_root, versionId); }
        catch (Exception ex)
        {
            issues.Add(new DiagIssue { Text = "版本链路解析失败: " + ex.Message, FixDesc = "需重装实例" });
            return (issues, null);
        }

        // 客户端 jar
        string jar = ClientJarPath(merged);
        // The issue is auto-fixable only when the merged json gives a client URL. The empty-URL
        // case also raises the separate issue further down.
        if (string.IsNullOrEmpty(jar) || !File.Exists(jar))
            issues.Add(new DiagIssue { Text = "客户端 jar 缺失或路径无效", FixDesc = "重新下载客户端 jar", AutoFixable = merged.Downloads?.Client?.Url is not (null or "") });

        // 资产索引
        string idxP = ResolveAssetIndexPath(merged);
        // An index id missing from the json can't be fixed by a download, so it isn't marked
        // auto-fixable. Asset files are counted only once the index file exists, because the count
        // reads that file.
        if (merged.AssetIndex == null || string.IsNullOrEmpty(merged.AssetIndex.Id))
            issues.Add(new DiagIssue { Text = "资源索引配置缺失", FixDesc = "需重装（json 不完整）" });
        else if (string.IsNullOrEmpty(idxP) || !File.Exists(idxP))
            issues.Add(new DiagIssue { Text = "资源索引文件缺失: " + Path.GetFileName(idxP ?? merged.AssetIndex.Id), FixDesc = "重新下载资源索引", AutoFixable = true });
        else
        {
            // 资产文件缺失会导致启动崩溃
            int missingAssets = CountAssetProblems(merged); // index 存在则查 size 或存在性
            if (missingAssets > 0)
                issues.Add(new DiagIssue { Text = $"缺失/不完整的资源文件 {missingAssets} 个（会导致启动崩溃）", FixDesc = "按资源索引重新校验并补全", AutoFixable = true });
        }

        // 依赖库
        int missingLibs = MissingLibraries(merged).Count;
        if (missingLibs > 0)
            issues.Add(new DiagIssue { Text = $"缺失/损坏的依赖库 {missingLibs} 个", FixDesc = "批量重新下载依赖库", AutoFixable = true });

        // Java（没有合适的 java 直接是启动失败，重装也修不了）
        try
        {
            // An exception while resolving the requirement or scanning skips the Java check rather
            // than reporting an issue.
            int required = JavaRequirement.Resolve(merged, versionId);
            var javas = await JavaService.ScanJavas(_settings);
            if (JavaService.BestJavaFor(javas, required) == null)
                issues.Add(new DiagIssue { Text = $"缺少 Java {required}（可自动下载）", FixDesc = $"自动下载 Adoptium Temurin {required}", AutoFixable = true });
        }
        catch { }

        // client 下载地址为空，无法下载
        if (merged.Downloads?.Client != null && string.IsNullOrEmpty(merged.Downloads.Client.Url))
            issues.Add(new DiagIssue { Text = "版本 json 内 client 下载地址为空", FixDesc = "需重装实例" });

        return (issues, merged);
    }

    /// <summary>
    /// If ResolveChain's second item is "X", the path is VersionsDir/X/X.jar. Any failure gives "",
    /// which DiagnoseAsync reports as a missing jar.
    /// </summary>
    private string ClientJarPath(VersionInfo merged)
    {
        try
        {
            string jid = VersionResolver.ResolveChain(_root, merged.Id).Item2;
            return Path.Combine(VersionResolver.VersionsDir(_root), jid, jid + ".jar");
        }
        catch { return ""; }
    }

    /// <summary>给修复阶段用的：汇总可修复项对应的下载任务。</summary>
    public async Task<List<(string url, string dest, string? sha1)>> CollectDownloadJobsAsync(VersionInfo merged, CancellationToken ct = default)
    {
        // Jobs are queued in this order: client jar, asset index, libraries, asset objects. Asset
        // objects are read from the index already on disk. When the index is missing, its job is
        // queued here, but its objects only appear on a later collection.
        var jobs = new List<(string, string, string?)>();

        var dl = merged.Downloads?.Client;
        if (dl != null && !string.IsNullOrEmpty(dl.Url))
        {
            // The jar goes into the folder named by ResolveChain's second item, matching
            // ClientJarPath.
            string jid = VersionResolver.ResolveChain(_root, merged.Id).Item2;
            string destJar = Path.Combine(VersionResolver.VersionsDir(_root), jid, jid + ".jar");
            DownloadService.HintSize(dl.Url, dl.Size); jobs.Add((dl.Url, destJar, dl.Sha1));
        }

        // 资产索引
        try
        {
            // A URL is needed as well as an id. ResolveAssetIndexPath returns null for an id that
            // would leave assets/indexes, and then no job is added.
            if (merged.AssetIndex != null && !string.IsNullOrEmpty(merged.AssetIndex.Url))
            {
                string idxPath = ResolveAssetIndexPath(merged);
                if (!string.IsNullOrEmpty(idxPath))
                    jobs.Add((merged.AssetIndex.Url, idxPath, merged.AssetIndex.Sha1));
            }
        }
        catch { }

        // 缺失/损坏库
        jobs.AddRange(MissingLibraryJobs(merged));

        // 资产文件
        try { jobs.AddRange(await CollectAssetJobs(merged, ct)); } catch { }

        return jobs;
    }

    // ---- 内部：哪些库不完整 ----
    private List<(string url, string dest, string? sha1)> MissingLibraryJobs(VersionInfo merged)
    {
        // No file check happens here. Each library that passes its rules, has an artifact URL and
        // stays inside libraries yields a job.
        var jobs = new List<(string, string, string?)>();
        foreach (var lib in merged.Libraries ?? new())
        {
            // An exception for one library, such as a malformed URL in new Uri, skips only that
            // library.
            try
            {
                if (lib.Rules != null && !RuleEvaluator.Evaluate(lib.Rules)) continue;
                var artifact = lib.Downloads?.Artifact;
                if (artifact == null || string.IsNullOrEmpty(artifact.Url)) continue;
                // Without artifact.Path, the URL's path minus its leading slash is used, so a URL
                // path "/a/b/c.jar" goes to libraries/a/b/c.jar.
                string dest = !string.IsNullOrEmpty(artifact.Path)
                    ? Path.Combine(_root, "libraries", artifact.Path.Replace('/', Path.DirectorySeparatorChar))
                    : Path.Combine(_root, "libraries", new Uri(artifact.Url).AbsolutePath.Substring(1).Replace('/', Path.DirectorySeparatorChar));
                // Rejects destinations that resolve outside libraries, such as a path containing
                // "..".
                if (!IsInside(Path.Combine(_root, "libraries"), dest)) continue;
                jobs.Add((artifact.Url, dest, artifact.Sha1));
            }
            catch { }
        }
        return jobs;
    }

    /// <summary>
    /// Selects libraries the same way as MissingLibraryJobs, but keeps only those whose file is
    /// absent or zero bytes. DiagnoseAsync uses only the count.
    /// </summary>
    private List<string> MissingLibraries(VersionInfo merged)
    {
        var missing = new List<string>();
        foreach (var lib in merged.Libraries ?? new())
        {
            try
            {
                if (lib.Rules != null && !RuleEvaluator.Evaluate(lib.Rules)) continue;
                var artifact = lib.Downloads?.Artifact;
                if (artifact == null || string.IsNullOrEmpty(artifact.Url)) continue;
                string dest = !string.IsNullOrEmpty(artifact.Path)
                    ? Path.Combine(_root, "libraries", artifact.Path.Replace('/', Path.DirectorySeparatorChar))
                    : Path.Combine(_root, "libraries", new Uri(artifact.Url).AbsolutePath.Substring(1).Replace('/', Path.DirectorySeparatorChar));
                if (!IsInside(Path.Combine(_root, "libraries"), dest)) continue;
                if (!File.Exists(dest) || new FileInfo(dest).Length <= 0) missing.Add(lib.Name);
            }
            catch { }
        }
        return missing;
    }

    private static bool IsInside(string baseDir, string path)
    {
        // Base "C:\g\libraries" becomes "C:\g\libraries\", so "C:\g\libraries2\x" fails even
        // though it shares the prefix. Case is ignored on every platform.
        string b = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(b, StringComparison.OrdinalIgnoreCase);
    }

    // ---- 资产文件 ----

    private string ResolveAssetIndexPath(VersionInfo merged)
    {
        try
        {
            // Returns null when the id is absent, the path would leave assets/indexes, or anything
            // throws. Callers test the result with IsNullOrEmpty.
            if (merged.AssetIndex == null || string.IsNullOrEmpty(merged.AssetIndex.Id)) return null!;
            string p = Path.Combine(_root, "assets", "indexes", merged.AssetIndex.Id + ".json");
            if (!IsInside(Path.Combine(_root, "assets", "indexes"), p)) return null!;
            return p;
        }
        catch { return null!; }
    }

    /// <summary>
    /// Same as JsonOpt minus indentation, and used only for reading asset indexes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
        { PropertyNameCaseInsensitive = true, IncludeFields = true };

    /// <summary>
    /// Returns 0 both when all files are fine and when the index can't be read or parsed, so a
    /// broken index counts as no problem here.
    /// </summary>
    private int CountAssetProblems(VersionInfo merged)
    {
        try
        {
            if (merged.AssetIndex == null || string.IsNullOrEmpty(merged.AssetIndex.Id)) return 0;
            string idxPath = ResolveAssetIndexPath(merged);
            if (string.IsNullOrEmpty(idxPath) || !File.Exists(idxPath)) return 0;
            var idx = JsonSerializer.Deserialize<AssetIndexContent>(File.ReadAllText(idxPath), JsonOptions);
            if (idx?.Objects == null) return 0;
            int missing = 0;
            foreach (var (_, obj) in idx.Objects)
            {
                string hash = obj.Hash ?? "";
                // The first two hash characters name the subfolder: hash "ab12..." maps to
                // assets/objects/ab/ab12....
                if (hash.Length < 2) continue;
                string dst = Path.Combine(_root, "assets", "objects", hash.Substring(0, 2), hash);
                if (!IsInside(Path.Combine(_root, "assets", "objects"), dst)) continue;
                try
                {
                    var fi = new FileInfo(dst);
                    // Size is compared only when the index gives a positive size; otherwise the
                    // file only has to exist. An error reading the file info counts as a problem.
                    if (!fi.Exists || (obj.Size > 0 && fi.Length != obj.Size)) missing++;
                }
                catch { missing++; }
            }
            return missing;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Uses the same test as CountAssetProblems, so for unchanged files the job count equals the
    /// number DiagnoseAsync reported.
    /// </summary>
    private async Task<List<(string url, string dest, string? sha1)>> CollectAssetJobs(VersionInfo merged, CancellationToken ct)
    {
        var jobs = new List<(string, string, string?)>();
        try
        {
            if (merged.AssetIndex == null || string.IsNullOrEmpty(merged.AssetIndex.Id)) return jobs;
            string idxPath = ResolveAssetIndexPath(merged);
            if (string.IsNullOrEmpty(idxPath) || !File.Exists(idxPath)) return jobs;
            var idx = JsonSerializer.Deserialize<AssetIndexContent>(await FileCompat.ReadAllTextAsync(idxPath, ct), JsonOptions);
            if (idx?.Objects == null) return jobs;
            foreach (var (_, obj) in idx.Objects)
            {
                string hash = obj.Hash ?? ""; if (hash.Length < 2) continue;
                string url = $"https://resources.download.minecraft.net/" + hash.Substring(0, 2) + "/" + hash;
                string dst = Path.Combine(_root, "assets", "objects", hash.Substring(0, 2), hash);
                if (!IsInside(Path.Combine(_root, "assets", "objects"), dst)) continue;
                bool need = false;
                try { var fi = new FileInfo(dst); need = !fi.Exists || (obj.Size > 0 && fi.Length != obj.Size); } catch { need = true; }
                // The hash is passed as the job's expected sha1, and the size is hinted to
                // DownloadService before the job is queued.
                if (need) { DownloadService.HintSize(url, obj.Size); jobs.Add((url, dst, hash)); }
            }
        }
        catch { }
        // A failure part-way returns the jobs gathered up to that point.
        return jobs;
    }

    /// <summary>修复流程：先快照（尽力），再批量下载补全。</summary>
    public async Task<bool> RepairAsync(List<DiagIssue> issues, VersionInfo merged, Action<string> note, CancellationToken ct = default)
    {
        bool ok = true;
        // Issues already fixed or not auto-fixable are ignored. With none left, nothing is backed
        // up or downloaded and the result is true.
        var fixable = issues.Where(i => i.AutoFixable && !i.Fixed).ToList();
        if (fixable.Count == 0) return true;

        // 1) 修复前快照
        var jobs = await CollectDownloadJobsAsync(merged, ct);
        // Jobs are gathered before the snapshot is taken. A failed snapshot only produces a note,
        // and the repair continues.
        try { var r = VersionBackupService.Backup(_root, merged.Id, "修复前自动备份"); if (string.IsNullOrEmpty(r)) note("⚠ 修复前快照失败，仍继续修复"); } catch { }

        // With failFast set, the batch stops at its first failure. The progress callback's second
        // value is forwarded to note.
        bool okDl = await DownloadService.DownloadBatch(jobs, "修复", (_, d) => note("修复下载 " + d), failFast: true, ct);
        if (!okDl) ok = false;

        // Java：缺则自动补
        try
        {
            int required = JavaRequirement.Resolve(merged, merged.Id);
            var javas = await JavaService.ScanJavas(_settings);
            // Without settings, a missing Java is neither downloaded nor counted as a failure.
            if (JavaService.BestJavaFor(javas, required) == null && _settings != null)
            {
                note($"自动下载 Java {required}...");
                var got = await JavaService.EnsureJavaAsync(required, _settings);
                if (got == null) ok = false;
            }
        }
        catch { ok = false; }

        // Every fixable issue gets the same flag, so one failed download marks all of them as not
        // fixed.
        foreach (var i in fixable) i.Fixed = ok;
        return ok;
    }
}

// =============================================================================
// 版本 manifest 拉取（镜像优先 + 自动回退）
// =============================================================================
public static class VersionManifestService
{
    /// <summary>
    /// 拉取版本清单。优先读取配置的 manifest 源，
    /// 取不到则回退官方 URL（兜底）。
    /// </summary>
    public static async Task<ManifestRoot?> Fetch(bool preferMirror = true, CancellationToken ct = default)
    {
        var cfg = SourcesService.Config;
        string gw = cfg.ManifestBase + "/mc/game/version_manifest_v2.json";
        string official = cfg.OfficialManifestBase + "/mc/game/version_manifest_v2.json";
        // preferMirror decides which source is tried first and is also passed on to GetString.
        var tries = preferMirror ? new[] { gw, official } : new[] { official, gw };
        foreach (var u in tries)
        {
            var (ok, body) = await DownloadService.GetString(u, preferMirror, ct);
            if (!ok || body == null) continue;
            // Default options apply here, so property names must match ManifestRoot's case. A
            // parse failure moves on to the next source.
            try { return JsonSerializer.Deserialize<ManifestRoot>(body); }
            catch { continue; }
        }
        // Reached only after both sources failed to download or parse.
        return null;
    }
}
