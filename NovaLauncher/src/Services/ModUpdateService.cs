/*
 * Finds mods in an instance's mods folder that have newer builds on Modrinth, swaps them in with
 * backups, and can undo the newest swap. CheckAsync hashes each jar and sends the hashes, the
 * instance's game version and its normalized loader to the bulk lookup. It turns results whose
 * hash differs into ModUpdateInfo items. ApplyAsync takes such items, copies each old jar into a
 * timestamped folder under .nova-backup, downloads the replacement and writes a manifest of old
 * and new names. RestoreLatest reads the newest backup folder and its manifest to remove new jars
 * and put old ones back.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using NovaLauncher.Models;

namespace NovaLauncher.Services;

/// <summary>Single Mod 更新候选。</summary>
public sealed class ModUpdateInfo
{
    /// <summary>
    /// Full path of the installed jar being replaced; ApplyAsync backs it up and deletes it when
    /// the new file has a different name.
    /// </summary>
    public string FilePath { get; init; } = "";
    public string FileName { get; init; } = "";
    public string ProjectId { get; init; } = "";
    public string LatestVersion { get; init; } = "";
    /// <summary>
    /// Name as Modrinth reports it; ApplyAsync keeps only its last path segment so the download
    /// lands directly in the mods folder.
    /// </summary>
    public string LatestFileName { get; init; } = "";
    public string DownloadUrl { get; init; } = "";
    /// <summary>
    /// SHA1 of the new file, empty when Modrinth lists none; passed with Size to the verified
    /// download.
    /// </summary>
    public string Sha1 { get; init; } = "";
    public long Size { get; init; }
}

/// <summary>
/// One manifest row holding bare file names relative to the mods folder; RestoreLatest deletes
/// NewFile and copies OldFile back from the backup.
/// </summary>
public sealed class ModUpdateBackupEntry
{
    public string OldFile { get; set; } = "";
    public string NewFile { get; set; } = "";
}

/// <summary>
/// 一键更新 Mod：用 Modrinth 批量更新接口检查本地 jar 的 SHA1，并把更新文件下载回当前实例。
/// </summary>
public static class ModUpdateService
{
    /// <summary>
    /// Ok is false only when the Modrinth lookup fails; a missing or empty mods folder, or jars
    /// that cannot be hashed, give Ok with an empty list.
    /// </summary>
    public static async Task<(bool Ok, List<ModUpdateInfo> Updates, string Msg)> CheckAsync(InstanceInfo? instance, CancellationToken ct = default)
    {
        var dir = Core.ModsDirFor(instance);
        if (!Directory.Exists(dir))
            return (true, new List<ModUpdateInfo>(), "");

        var files = Directory.GetFiles(dir, "*.jar")
            .Where(f => !f.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (files.Count == 0)
            return (true, new List<ModUpdateInfo>(), "");

        // Keyed by SHA1 so each hash is looked up once; two identical jars share one key and the
        // later one enumerated wins, so only that path is updated.
        var byHash = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            // A jar that cannot be read is skipped instead of failing the whole check.
            try
            {
                var sha1 = await FileUtil.Sha1FastAsync(file, ct);
                if (!sha1.IsNullOrWhiteSpace())
                    byHash[sha1] = file;
            }
            catch { }
        }
        if (byHash.Count == 0)
            return (true, new List<ModUpdateInfo>(), "");

        // A null loader means no loader filter is sent.
        var loader = NormalizeLoader(instance?.LoaderName);
        var (ok, updates) = await Core.Modrinth.GetLatestVersionsByHashesAsync(
            byHash.Keys, instance?.GameVersion, loader, ct);
        if (!ok || updates == null)
            return (false, new List<ModUpdateInfo>(), "Modrinth 更新接口请求失败");

        var result = new List<ModUpdateInfo>();
        foreach (var (localSha1, selectedPath) in byHash)
        {
            // Hashes with no newer version matching the filters have no entry and are skipped.
            if (!updates.TryGetValue(localSha1, out var latest) || latest == null)
                continue;

            // Prefers the file flagged primary, falling back to the first listed.
            var file = latest.Files?.FirstOrDefault(f => f.Primary)
                ?? latest.Files?.FirstOrDefault();
            if (file == null || file.Url.IsNullOrEmpty())
                continue;

            var latestSha1 = file.Hashes?.GetValueOrDefault("sha1") ?? "";
            // Equal hashes mean the installed jar is already the latest build; an empty latest
            // hash never matches, so such a file is still offered.
            if (string.Equals(latestSha1, localSha1, StringComparison.OrdinalIgnoreCase))
                continue;

            result.Add(new ModUpdateInfo
            {
                FilePath = selectedPath,
                FileName = Path.GetFileName(selectedPath),
                ProjectId = latest.ProjectId,
                LatestVersion = latest.VersionNumber.IsNullOrEmpty() ? latest.Name : latest.VersionNumber,
                LatestFileName = Path.GetFileName(file.Filename),
                DownloadUrl = file.Url,
                Sha1 = latestSha1,
                Size = file.Size,
            });
        }

        // Sorted by local file name so the order does not depend on dictionary order.
        result.Sort((a, b) => string.Compare(a.FileName, b.FileName, StringComparison.OrdinalIgnoreCase));
        return (true, result, "");
    }

    /// <summary>
    /// Counts successes and failures instead of stopping at the first error; only cancellation ends
    /// the loop early, and it propagates after the finally block writes the manifest.
    /// </summary>
    public static async Task<(int Ok, int Fail)> ApplyAsync(
        InstanceInfo? instance,
        IReadOnlyList<ModUpdateInfo> updates,
        Action<string, double>? progress = null,
        CancellationToken ct = default)
    {
        var dir = Core.ModsDirFor(instance);
        Directory.CreateDirectory(dir);
        // The year-first timestamp with milliseconds makes folder names sort in time order, which
        // LatestBackupDir relies on, and keeps runs within one second apart.
        var backupDir = Path.Combine(dir, ".nova-backup", DateTime.Now.ToString("yyyyMMdd-HHmmssfff"));
        var backupEntries = new List<ModUpdateBackupEntry>();

        int okCount = 0, failCount = 0;
        try
        {
            for (int i = 0; i < updates.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var item = updates[i];
                // Reports the fraction done before each item: with 4 updates the third reports 2/4
                // = 0.5.
                progress?.Invoke($"更新 {item.FileName}", (double)i / Math.Max(1, updates.Count));

                string? backup = null;
                try
                {
                    var target = Path.Combine(dir, Path.GetFileName(item.LatestFileName));
                    // When the new name equals the old one the download overwrites the old jar in
                    // place, so it must not be deleted afterwards.
                    var samePath = string.Equals(Path.GetFullPath(target), Path.GetFullPath(item.FilePath), StringComparison.OrdinalIgnoreCase);
                    if (File.Exists(item.FilePath))
                    {
                        try
                        {
                            // Created only when there is an existing file to back up, so a run
                            // with nothing to back up leaves no empty folder.
                            Directory.CreateDirectory(backupDir);
                            backup = Path.Combine(backupDir, Path.GetFileName(item.FilePath));
                            File.Copy(item.FilePath, backup, overwrite: true);
                            // A manifest row is added only after the copy succeeded; a failed copy
                            // leaves backup null and the update continues without a way back.
                            backupEntries.Add(new ModUpdateBackupEntry
                            {
                                OldFile = Path.GetFileName(item.FilePath),
                                NewFile = Path.GetFileName(target),
                            });
                        }
                        catch { backup = null; }
                    }

                    var ok = await DownloadService.DownloadVerified(
                        item.DownloadUrl,
                        target,
                        item.Sha1,
                        ct: ct,
                        expectedSize: item.Size);

                    if (!ok)
                    {
                        // The old jar is copied back only if it is gone, which happens when the
                        // failed download used the same path; an untouched old jar is left alone.
                        if (backup != null && !File.Exists(item.FilePath))
                        {
                            try { File.Copy(backup, item.FilePath, overwrite: true); }
                            catch { }
                        }
                        failCount++;
                        continue;
                    }

                    if (!samePath)
                    {
                        // A failed delete is ignored, so both versions may stay in the folder
                        // while the item still counts as updated.
                        try { File.Delete(item.FilePath); } catch { }
                    }
                    okCount++;
                }
                catch (OperationCanceledException) { throw; }
                catch
                {
                    // Same recovery as for a failed download, used when the download or copy
                    // throws.
                    if (backup != null && !File.Exists(item.FilePath))
                    {
                        try { File.Copy(backup, item.FilePath, overwrite: true); }
                        catch { }
                    }
                    failCount++;
                }
            }
        }
        finally
        {
            // The manifest records old-to-new name pairs; without it RestoreLatest cannot tell which
            // new jar to remove. It is written even when the run is cancelled part way.
            if (backupEntries.Count > 0)
            {
                try
                {
                    Directory.CreateDirectory(backupDir);
                    File.WriteAllText(
                        Path.Combine(backupDir, "manifest.json"),
                        JsonSerializer.Serialize(backupEntries, new JsonSerializerOptions { WriteIndented = true }));
                }
                catch { }
            }
        }

        // Not reached on cancellation, because the exception leaves the method from the loop.
        progress?.Invoke("更新完成", 1.0);
        return (okCount, failCount);
    }

    /// <summary>
    /// Returns the newest backup folder by name, or an empty string when there is none.
    /// </summary>
    public static string LatestBackupDir(InstanceInfo? instance)
    {
        var backupRoot = Path.Combine(Core.ModsDirFor(instance), ".nova-backup");
        if (!Directory.Exists(backupRoot))
            return "";
        return Directory.GetDirectories(backupRoot)
            .OrderByDescending(d => Path.GetFileName(d), StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault() ?? "";
    }

    /// <summary>
    /// Only the newest backup is used and it is left in place, so a second call restores the same
    /// files again.
    /// </summary>
    public static (int Ok, int Fail, string Msg) RestoreLatest(InstanceInfo? instance, Action<string, double>? progress = null)
    {
        var dir = Core.ModsDirFor(instance);
        var backup = LatestBackupDir(instance);
        if (backup.IsNullOrEmpty())
            return (0, 0, "没有可回滚的 Mod 备份");

        var manifestPath = Path.Combine(backup, "manifest.json");
        if (!File.Exists(manifestPath))
        {
            // 兼容旧备份：只能把旧文件放回来，不能安全知道哪个是新文件。
            var legacy = 0;
            foreach (var file in Directory.GetFiles(backup, "*.jar"))
            {
                try
                {
                    // Overwrites any jar of the same name; copy errors are simply left out of the
                    // count, so Fail stays 0.
                    File.Copy(file, Path.Combine(dir, Path.GetFileName(file)), overwrite: true);
                    legacy++;
                }
                catch { }
            }
            return (legacy, 0, $"已从备份恢复 {legacy} 个文件（旧备份无清单，未删除新版本）");
        }

        List<ModUpdateBackupEntry>? entries;
        try
        {
            // A parse error returns before any file is touched.
            entries = JsonSerializer.Deserialize<List<ModUpdateBackupEntry>>(File.ReadAllText(manifestPath));
        }
        catch
        {
            return (0, 0, "备份清单损坏，无法回滚");
        }
        if (entries == null || entries.Count == 0)
            return (0, 0, "备份清单为空");

        int ok = 0, fail = 0;
        for (int i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            progress?.Invoke($"回滚 {entry.OldFile}", (double)i / Math.Max(1, entries.Count));
            try
            {
                var oldPath = Path.Combine(dir, entry.OldFile);
                var newPath = Path.Combine(dir, entry.NewFile);
                // With equal names the copy below overwrites the new jar, so deleting first is
                // only needed when the update renamed the file.
                if (!string.Equals(entry.OldFile, entry.NewFile, StringComparison.OrdinalIgnoreCase) && File.Exists(newPath))
                    File.Delete(newPath);

                var backupFile = Path.Combine(backup, entry.OldFile);
                if (!File.Exists(backupFile))
                {
                    fail++;
                    continue;
                }

                File.Copy(backupFile, oldPath, overwrite: true);
                ok++;
            }
            catch { fail++; }
        }

        progress?.Invoke("回滚完成", 1.0);
        // The failure part appears only when fail is above zero, and the backup folder name is
        // appended.
        return (ok, fail, $"已回滚 {ok} 个 Mod{(fail > 0 ? $"，失败 {fail} 个" : "")}（备份 {Path.GetFileName(backup)}）");
    }

    /// <summary>
    /// Maps a loader display name to a Modrinth loader id by substring, in this order: "NeoForge
    /// 21" hits the neo check before forge and gives "neoforge", "Forge 47" gives "forge", and a
    /// name containing both fabric and quilt gives "fabric". Unknown or null names give null, which
    /// leaves the loader filter off.
    /// </summary>
    private static string? NormalizeLoader(string? loader)
    {
        var lower = (loader ?? "").ToLowerInvariant();
        if (lower.Contains("fabric")) return "fabric";
        if (lower.Contains("quilt")) return "quilt";
        if (lower.Contains("neoforge") || lower.Contains("neo")) return "neoforge";
        if (lower.Contains("forge")) return "forge";
        return null;
    }
}
