/*
 * Indexes files already present under a game root, keyed by file name, so a download can be met by
 * copying a local file whose SHA-1 matches. TryScan builds the index from per-version folders and
 * shared folders, and returns null when nothing was found or scanning failed. TryProvideAsync
 * looks up candidates by the destination's file name, skips the destination itself, hashes each
 * candidate and copies the first match over dest. Any failure yields false, so the caller
 * downloads as usual.
 */
using System.IO;

namespace NovaLauncher.Services;

/// <summary>
/// 本地文件复用索引：登记游戏目录中已有的文件（versions/&lt;ver&gt;/&lt;ver&gt;.jar、
/// mods/resourcepacks/shaderpacks/saves/datapacks、libraries 下一级子目录的顶层文件），
/// 下载前按文件名 + sha1 命中则直接本机复制，未命中时调用方照常联网下载。
/// </summary>
public class LocalReuseIndex
{
    /// <summary>
    /// One name can map to several paths, such as the same mod jar under two versions; all are kept
    /// and tried in scan order.
    /// </summary>
    private readonly Dictionary<string, List<string>> ByName = new(StringComparer.OrdinalIgnoreCase);
    private string _root;

    private static readonly string[] ContentDirs = ["mods", "resourcepacks", "shaderpacks", "saves", "datapacks"];

    private LocalReuseIndex(string root) { _root = root; }

    public static LocalReuseIndex? TryScan(string gameRoot)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(gameRoot) || !Directory.Exists(gameRoot)) return null;
            var idx = new LocalReuseIndex(gameRoot);
            idx.ScanVersions();
            idx.ScanShared();
            // An index with no files gives null, so callers can skip reuse altogether.
            return idx.ByMirrorCount > 0 ? idx : null;
        }
        catch { return null; }
    }

    /// <summary>镜像总数：ByName 所有候选文件总量</summary>
    private int ByMirrorCount => ByName.Values.Sum(v => v.Count);

    private void Add(string path)
    {
        var name = Path.GetFileName(path);
        if (name.IsNullOrEmpty()) return;
        // The list is created the first time a name is seen.
        if (!ByName.TryGetValue(name, out var list)) { ByName[name] = list = new(); }
        list.Add(path);
    }

    private void AddDirTopLevel(string dir)
    {
        try
        {
            if (!Directory.Exists(dir)) return;
            // 登记本目录下的所有文件（不递归）
            foreach (var file in Directory.GetFiles(dir))
                Add(file);
        }
        catch { }
    }

    private void ScanVersions()
    {
        try
        {
            var versionsDir = Path.Combine(_root, "versions");
            if (!Directory.Exists(versionsDir)) return;
            foreach (var ver in Directory.GetDirectories(versionsDir))
            {
                // 1) /<ver>/<ver>.jar
                var jar = Path.Combine(ver, Path.GetFileName(ver) + ".jar");
                // Only the jar named after its folder is taken, e.g. versions/1.20/1.20.jar.
                if (File.Exists(jar)) Add(jar);
                // 2) 版本目录下的内容目录
                foreach (var sub in ContentDirs) AddDirTopLevel(Path.Combine(ver, sub));
            }
        }
        catch { }
    }

    private void ScanShared()
    {
        // 公共内容目录的顶层文件
        foreach (var sub in ContentDirs) AddDirTopLevel(Path.Combine(_root, sub));
        // libraries/ 下各一级子目录的顶层文件（不递归）
        try
        {
            var libDir = Path.Combine(_root, "libraries");
            if (Directory.Exists(libDir))
                foreach (var sub in libDir.GetTopSubdirs())
                    AddDirTopLevel(sub);
        }
        catch { }
    }

    /// <summary>
    /// 下载前尝试从本机镜像复用：文件名 + sha1 命中则 copy 到 dest 并 true。
    /// 任意异常/不命中 → false（调用方照常联网下载）。
    /// sha1 为空直接 false。
    /// </summary>
    public async Task<bool> TryProvideAsync(string dest, string? expectedSha1, CancellationToken ct = default)
    {
        try
        {
            // Without an expected hash a copy cannot be verified, so reuse is refused.
            if (expectedSha1.IsNullOrEmpty()) return false;
            var file = Path.GetFileName(dest);
            if (string.IsNullOrEmpty(file) || !ByName.TryGetValue(file, out var candidates)) return false;
            // The destination is never its own source; the path comparison ignores case.
            foreach (var candidate in candidates.Where(c => !c.Equals(dest, StringComparison.OrdinalIgnoreCase)))
            {
                try
                {
                    // A file may have been removed since the scan.
                    if (!File.Exists(candidate)) continue;
                    if (!await ShaMatchesAsync(candidate, expectedSha1!, ct).ConfigureAwait(false)) continue;
                    // Overwrite is true, so an existing partial or stale dest is replaced; the
                    // token only stops the copy before it starts.
                    await Task.Run(() => File.Copy(candidate, dest, true), ct).ConfigureAwait(false);
                    return true;
                }
                catch { }
            }
        }
        catch { }
        return false;
    }

    private static async Task<bool> ShaMatchesAsync(string path, string sha1, CancellationToken ct)
    {
        // Case is ignored so upper- and lower-case hex digests compare equal.
        try { return string.Equals(await FileUtil.Sha1FastAsync(path, ct).ConfigureAwait(false), sha1, StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }
}

internal static class ReuseExtensions
{
    public static IEnumerable<string> GetTopSubdirs(this string dir)
    {
        // An unreadable folder gives an empty list instead of ending the scan.
        try { return Directory.GetDirectories(dir); }
        catch { return Array.Empty<string>(); }
    }
}

/// <summary>本地安装结果。</summary>
public sealed class LocalInstallResult
{
    public bool Ok { get; init; }
    /// <summary>
    /// Message and Target default to empty strings rather than null.
    /// </summary>
    public string Message { get; init; } = "";
    public string Target { get; init; } = "";
}
