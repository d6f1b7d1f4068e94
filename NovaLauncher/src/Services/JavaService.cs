/*
 * Finds Java runtimes on a Windows machine, picks one that fits a required major version, and
 * downloads a JRE from the Adoptium API when none fits. ScanJavas gathers candidate java.exe paths
 * from bundled runtime folders, program folders, drive-root folders, JAVA_HOME, PATH, portable
 * folders and the registry. It then runs each candidate with -version through DetectViaExe to read
 * its major version. BestJavaFor applies the selection rule to a list of entries. EnsureJavaAsync
 * chains these: it fills settings.Javas by scanning when the list is empty, reuses an earlier
 * download under RuntimeRoot, or downloads, verifies, extracts and registers a new JRE, persisting
 * additions through Core.SaveAll.
 */
using NovaLauncher.Models;
using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace NovaLauncher.Services;

public static class JavaService
{
    /// <summary>自带 JRE 根目录(优先本地应用数据目录;它不存在而程序目录下有 runtime 时用程序目录下的)</summary>
    public static string RuntimeRoot
    {
        // Recomputed on every read. The local application-data folder wins whenever it exists, and
        // the folder beside the executable is used only when the local one is absent and the
        // beside one is present. If neither exists, the local path is still returned.
        get
        {
            var local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NovaLauncher", "runtime");
            var beside = Path.Combine(AppContext.BaseDirectory, "runtime");
            if (!Directory.Exists(local) && Directory.Exists(beside)) return beside;
            return local;
        }
    }

    // 自动搜索的盘符、运行时候选目录、Java 特征关键词
    private static readonly string[] ScannerRoots = { @"C:\Program Files", @"C:\Program Files (x86)" };
    /// <summary>
    /// Only top-level subfolders of these drives whose lowercased name contains one of
    /// DriveKeywords are searched.
    /// </summary>
    private static readonly string[] DrivesCandidates = { @"C:\", @"D:\", @"E:\", @"F:\", @"G:\", @"H:\", @"I:\", @"J:\" };
    private static readonly string[] DriveKeywords = { "java", "jdk", "jre", "jvm", "jbr", "temurin", "zulu", "corretto", "adoptium",
        "graalvm", "semeru", "liberica", "dragonwell", "sapphire" };
    /// <summary>
    /// Opened under both HKLM and HKCU; every subkey below each one is walked recursively by
    /// CollectReg.
    /// </summary>
    private static readonly string[] RegistryRoots = { @"SOFTWARE\JavaSoft", @"SOFTWARE\Eclipse Adoptium", @"SOFTWARE\Adoptium Temurin",
        @"SOFTWARE\Microsoft\JDK", @"SOFTWARE\Azul Zulu", @"SOFTWARE\Amazon Corretto", @"SOFTWARE\BellSoft", @"SOFTWARE\Semeru",
        @"SOFTWARE\GraalVM", @"SOFTWARE\Oracle" };

    /// <summary>
    /// Path is the full java.exe path and Major the parsed major version, e.g. 8 for a 1.8 runtime.
    /// </summary>
    private record JavaVersion(string Path, int Major);

    /// <summary>自带 JRE 及游戏目录旁的 runtime 候选目录</summary>
    private static List<string> OfficialRuntimeRoots()
    {
        // RuntimeRoot can equal the second entry; that only repeats work, because AddExe in
        // ScanJavas skips paths already queued.
        var roots = new List<string>
        {
            RuntimeRoot,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NovaLauncher", "runtime"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "Roaming", ".minecraft", "runtime"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "Roaming", ".novamc", "runtime")
        };
        try
        {
            var gamePath = Core.GamePath;
            if (!string.IsNullOrWhiteSpace(gamePath))
            {
                // Example: D:\mc\.minecraft gives both D:\mc\.minecraft\runtime and D:\mc\runtime.
                roots.Add(Path.Combine(gamePath, "runtime"));
                var parent = Directory.GetParent(gamePath);
                if (parent != null) roots.Add(Path.Combine(parent.FullName, "runtime"));
            }
        }
        catch { }
        return roots;
    }

    /// <summary>绿色版 Java 目录:程序目录带 portable 标记时含程序目录,再加上设置里登记的目录</summary>
    private static List<string> PortableJavaDirs(LauncherSettings? settings)
    {
        var dirs = new List<string>();
        // A file named portable in the program folder, whatever it contains, makes the program
        // folder a portable Java location.
        if (File.Exists(Path.Combine(AppContext.BaseDirectory, "portable"))) dirs.Add(AppContext.BaseDirectory);
        if (settings != null) dirs.AddRange(settings.PortableJavaDirs);
        return dirs;
    }

    /// <summary>扫描本机 Java:只探各处的 java.exe(path + 固定几层),不跑 `where`、不递归全盘 + 查注册表</summary>
    public static async Task<List<JavaVersionEntry>> ScanJavas(LauncherSettings? settings = null)
    {
        // Kept in discovery order, which matters later: when two executables share a home folder,
        // the first one found wins.
        var probes = new List<string>();                        // 要探 -version 的 exe
        void AddExe(string exe) { var full = exe; if (!probes.Any(p => p.Equals(full, StringComparison.OrdinalIgnoreCase))) probes.Add(full); }
        // depth counts levels below a starting folder, and anything deeper than 2 is ignored;
        // recursion stops at the first level that has bin\java.exe. Example: C:\Program Files\Java
        // at depth 1 lacks bin\java.exe, so its child jdk-17 is checked at depth 2 and that
        // java.exe is queued.
        void AddRoot(string root, int depth)
        {
            try
            {
                if (!Directory.Exists(root) || depth > 2) return;
                var exe = Path.Combine(root, "bin", "java.exe");
                if (File.Exists(exe)) { AddExe(exe); return; }
                foreach (var sub in Directory.GetDirectories(root)) AddRoot(sub, depth + 1);
            }
            catch { }
        }
        // 自带 JRE 优先
        foreach (var rt in OfficialRuntimeRoots())
        {
            // Each child of a bundled runtime folder starts at depth 1, so it can reach one
            // further level down.
            try { if (!Directory.Exists(rt)) continue; foreach (var sub in Directory.GetDirectories(rt)) AddRoot(sub, 1); }
            catch { }
        }
        // 常见 Java 安装盘(先找根目录下 bin/java.exe,再浅层子目录)
        foreach (var root in ScannerRoots)
        {
            try { if (!Directory.Exists(root)) continue; foreach (var sub in Directory.GetDirectories(root)) AddRoot(sub, 1); }
            catch { }
        }
        // 盘符根目录下关键词命名的浅层子目录
        foreach (var root in DrivesCandidates)
        {
            try
            {
                if (!Directory.Exists(root)) continue;
                foreach (var sub in Directory.GetDirectories(root))
                {
                    var d = Path.GetFileName(sub).ToLowerInvariant();
                    // Example: D:\Tools is skipped, while D:\OpenJDK17 matches the keyword jdk and
                    // is searched.
                    if (DriveKeywords.Any(d.Contains)) AddRoot(sub, 1);
                }
            }
            catch { }
        }
        // JAVA_HOME
        var javaHome = Environment.GetEnvironmentVariable("JAVA_HOME");
        // Values still containing % are skipped rather than expanded; starting at depth 0 lets the
        // search go two levels under JAVA_HOME.
        if (!string.IsNullOrEmpty(javaHome) && !javaHome.Contains("%") && Directory.Exists(javaHome)) AddRoot(javaHome, 0);
        // PATH 里的 java(从 bin 目录上溯到安装根,不跑 where)
        var pathHomes = TryFindOnPath();
        if (pathHomes != null) AddRoot(pathHomes, 0);
        // 绿色版 Java(便携运行时)
        foreach (var portable in PortableJavaDirs(settings))
        {
            // EnumerateDirs with depth 1 yields the children and grandchildren of the portable
            // folder, and each of them is searched one more level down.
            if (Directory.Exists(portable)) { AddRoot(portable, 1); foreach (var d in EnumerateDirs(portable, 1)) AddRoot(d, 1); }
        }
        // 注册表
        foreach (var ex in RegistryJavaExes()) AddExe(ex);

        // Keyed by lowercased install home, so two exes under one home collapse to one entry.
        // TryAdd keeps the first, and Task.WhenAll returns results in probe order, so bundled
        // runtimes win over later sources.
        var results = new Dictionary<string, JavaVersion>(StringComparer.OrdinalIgnoreCase);
        // 受限并发探测(信号量 4)
        using var probeGate = new SemaphoreSlim(4, 4);
        // At most four java -version processes run at once; the gate is released even if detection
        // throws.
        foreach (var (exe, major) in await Task.WhenAll(probes.Select(async exe =>
        {
            await probeGate.WaitAsync();
            try { return (exe, await DetectViaExe(exe)); } finally { probeGate.Release(); }
        })))
        {
            // DetectViaExe returns -1 for unreadable output, timeouts or launch failures, so those
            // exes are dropped.
            if (major <= 0) continue;
            var home = Path.GetDirectoryName(Path.GetDirectoryName(exe))!;   // <home>/bin/java.exe -> <home>
            if (string.IsNullOrEmpty(home)) continue;
            var full = Path.GetFullPath(home).TrimEnd('\\');
            results.TryAdd(full.ToLowerInvariant(), new JavaVersion(exe, major));
        }
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Sorted by ascending major. The HashSet filter drops repeated exe paths ignoring case,
        // and Name shows the home folder.
        return results.Values.OrderBy(j => j.Major)
            .Select(j => new JavaVersionEntry { Name = $"Java {j.Major} — {Path.GetDirectoryName(Path.GetDirectoryName(j.Path)) ?? j.Path}", JavaPath = j.Path, Major = j.Major })
            .Where(j => seen.Add(j.JavaPath.ToLowerInvariant())).ToList();
    }

    /// <summary>
    /// depth 0 returns only direct children, and depth 1 adds grandchildren. Missing or unreadable
    /// folders give an empty or partial list.
    /// </summary>
    private static IEnumerable<string> EnumerateDirs(string dir, int depth)
    {
        var list = new List<string>();
        try
        {
            if (!Directory.Exists(dir)) return list;
            foreach (var sub in Directory.GetDirectories(dir)) { list.Add(sub); if (depth > 0) list.AddRange(EnumerateSubDirs(sub, depth - 1)); }
        }
        catch { }
        return list;
    }

    /// <summary>
    /// Same recursion without the existence check; an access error at one level keeps whatever was
    /// listed before it.
    /// </summary>
    private static IEnumerable<string> EnumerateSubDirs(string dir, int depth)
    {
        var list = new List<string>();
        try { foreach (var sub in Directory.GetDirectories(dir)) { list.Add(sub); if (depth > 0) list.AddRange(EnumerateSubDirs(sub, depth - 1)); } }
        catch { }
        return list;
    }

    /// <summary>注册表里各家 Java 的安装路径下的 bin/java.exe</summary>
    private static IEnumerable<string> RegistryJavaExes()
    {
        var found = new List<string>();
        try
        {
            // Failures on either hive or any root key are swallowed, so one inaccessible key does
            // not stop the rest.
            foreach (var hive in new RegistryKey[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                foreach (var root in RegistryRoots)
                {
                    try
                    {
                        using var key = hive.OpenSubKey(root);
                        if (key == null) continue;
                        CollectReg(key, found);
                    }
                    catch { }
                }
            }
        }
        catch { }
        // The same exe can come from several keys or from both hives, so duplicates are removed
        // ignoring case.
        return found.Distinct(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Walks every value and subkey depth-first with no depth limit; only String or ExpandString
    /// values without a % are considered.
    /// </summary>
    private static void CollectReg(RegistryKey? key, List<string> found)
    {
        try
        {
            if (key == null) return;
            foreach (var name in key.GetValueNames())
            {
                var kind = key.GetValueKind(name);
                if (kind is RegistryValueKind.String or RegistryValueKind.ExpandString)
                {
                    var s = key.GetValue(name) as string;
                    if (!string.IsNullOrEmpty(s) && !s.Contains("%"))
                    {
                        try
                        {
                            // 可能是安装目录,或 java.exe 路径
                            var p = Path.Combine(s.TrimEnd('\\'), "bin", "java.exe");
                            // Each string is tried both ways: as an install folder, giving
                            // <value>\bin\java.exe, and, on the next line, as a direct java.exe
                            // path. Only candidates whose file exists are kept.
                            if (File.Exists(p)) found.Add(p);
                            if (s.EndsWith("java.exe", StringComparison.OrdinalIgnoreCase) && File.Exists(s)) found.Add(s);
                        }
                        catch { }
                    }
                }
            }
            foreach (var sub in key.GetSubKeyNames())
            {
                try { using var subKey = key.OpenSubKey(sub); CollectReg(subKey, found); } catch { }
            }
        }
        catch { }
    }

    /// <summary>在 PATH 里找 java:找到 java.exe 后从 bin 目录上溯一层得到安装根,不跑 where</summary>
    private static string? TryFindOnPath()
    {
        try
        {
            // Splits on the platform separator; each entry is trimmed of spaces and surrounding
            // quotes, and empty entries are skipped.
            var paths = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator);
            foreach (var raw in paths)
            {
                try
                {
                    var dir = raw.Trim().Trim('"');
                    if (dir.Length == 0) continue;
                    var exe = Path.Combine(dir, "java.exe");
                    if (!File.Exists(exe)) continue;
                    // 从 java.exe 的目录往上回溯:<home>/bin/java.exe -> <home>
                    var binDir = Directory.GetParent(exe);                                           // bin 目录
                    // Only the first PATH entry holding java.exe is used, and the home is two
                    // folders up from the exe. Example: C:\jdk-21\bin\java.exe gives C:\jdk-21,
                    // which AddRoot then probes for bin\java.exe.
                    var home = binDir == null ? null : Directory.GetParent(binDir.FullName);         // <home>
                    if (home != null) return home.FullName;
                }
                catch { }
            }
        }
        catch { }
        return null;
    }

    /// <summary>跑 java -version(1次进程),读 stderr + stdout,8 秒超时后结束进程树</summary>
    private static async Task<int> DetectViaExe(string exe)
    {
        try
        {
            var psi = new ProcessStartInfo(exe, "-version") { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true, CreateNoWindow = true };
            using var proc = Process.Start(psi);
            if (proc == null) return -1;
            // Both reads start before the wait, so a full pipe buffer cannot stall the child while
            // the exit is awaited.
            var errT = proc.StandardError.ReadToEndAsync();
            var outT = proc.StandardOutput.ReadToEndAsync();
            using var cts = new CancellationTokenSource(8000);
            // After 8 seconds the process tree is killed, and the exit and pending reads are
            // awaited before -1 is reported.
            try { await proc.WaitForExitAsync(cts.Token); }
            catch (OperationCanceledException) { try { if (!proc.HasExited) ProcessCompat.KillTree(proc); } catch { } try { await proc.WaitForExitAsync(); } catch { } try { await Task.WhenAll(errT, outT); } catch { } return -1; }
            var text = await errT + await outT;
            // Matches the quoted text after version, e.g. version "17.0.9" or version "1.8.0_392".
            var m = new Regex("version \"(?<v>[^\"]+)\"").Match(text);
            if (!m.Success) return -1;
            // Example: "1.8.0_392" splits into 1, 8, 0, 392, and because the first part is 1 it
            // returns 8. "17.0.9" returns 17, and "21-ea" returns 21.
            var parts = m.Groups["v"].Value.Split('.', '_', '-');
            // 1.8.0_xxx 这类旧格式取第二段
            if (parts.Length >= 2 && int.TryParse(parts[0], out var first) && first == 1 && int.TryParse(parts[1], out var legacy)) return legacy;
            return int.TryParse(parts[0], out var major) ? major : -1;
        }
        catch { return -1; }
    }

    /// <summary>找最接近且满足主版本的 Java(最低够用,不选过高的)</summary>
    public static string? BestJavaFor(List<JavaVersionEntry> javas, int requiredMajor, string? preferredPath = null)
    {
        // Entries whose file no longer exists are ignored everywhere below, including for the
        // preferred path.
        var usable = javas.Where(j => !string.IsNullOrEmpty(j.JavaPath) && File.Exists(j.JavaPath)).ToList();
        if (!string.IsNullOrWhiteSpace(preferredPath))
        {
            var pref = preferredPath.Trim();
            // The preferred path may name java.exe itself or an install home; for a home,
            // home\bin\java.exe is what gets compared.
            var selected = usable.FirstOrDefault(j => string.Equals(j.JavaPath, pref, StringComparison.OrdinalIgnoreCase)
                || string.Equals(j.JavaPath, Path.Combine(pref, "bin", "java.exe"), StringComparison.OrdinalIgnoreCase));
            // No requirement accepts anything. A requirement of 16 or lower needs an exact major,
            // and above 16 any equal or newer major passes. A registered preferred runtime that
            // fails this falls through to automatic selection.
            if (selected?.JavaPath != null && (requiredMajor <= 0 || (requiredMajor <= 16 ? selected.Major == requiredMajor : selected.Major >= requiredMajor))) return selected.JavaPath;
            // 未登记但文件存在,且不限版本时直接使用
            if (selected == null && File.Exists(pref) && requiredMajor <= 0) return pref;
        }
        // With no requirement, the newest usable runtime is returned, or null if there is none.
        if (requiredMajor <= 0) return usable.OrderByDescending(j => j.Major).FirstOrDefault()?.JavaPath;
        // Among equal majors, the first entry in list order is taken.
        var exact = usable.Where(j => j.Major == requiredMajor).OrderBy(j => j.Major).FirstOrDefault();
        if (exact != null) return exact.JavaPath;
        // Example: requiring 8 with only 11 and 17 present gives null. Requiring 17 with 8 and 21
        // present reaches the next line and picks 21, the lowest newer major.
        if (requiredMajor <= 16) return null;
        return usable.Where(j => j.Major > requiredMajor).OrderBy(j => j.Major).FirstOrDefault()?.JavaPath;
    }

    /// <summary>确保有所需版本的 Java:已有则返回;没有就从 Adoptium 下载并解压到运行时目录</summary>
    public static async Task<string?> EnsureJavaAsync(int requiredMajor, LauncherSettings settings, Action<string, double>? onProgress = null, CancellationToken ct = default)
    {
        // The scan runs only when the list is empty and replaces it in memory without saving; a
        // failing scan leaves the list unchanged.
        try { if (settings.Javas.Count == 0) settings.Javas = await ScanJavas(settings); }   // 优先用 config 里已安装的版本
        catch { }
        var best = BestJavaFor(settings.Javas, requiredMajor);
        if (best != null) return best;
        if (requiredMajor <= 0) return null;
        // 已下载但没建 config 记录 → 复用
        var runtimeDir = Path.Combine(RuntimeRoot, "java", requiredMajor.ToString());
        var runtimeExe = Path.Combine(runtimeDir, "bin", "java.exe");
        if (File.Exists(runtimeExe))
        {
            var major = await DetectViaExe(runtimeExe);
            if (major == requiredMajor)
            {
                var entry = new JavaVersionEntry { Name = $"Java {requiredMajor} — {runtimeDir}", JavaPath = runtimeExe, Major = requiredMajor };
                // Registered once by exe path and saved through Core.SaveAll, so later calls find
                // it through BestJavaFor.
                if (!settings.Javas.Any(j => j.JavaPath.Equals(runtimeExe, StringComparison.OrdinalIgnoreCase))) { settings.Javas.Add(entry); Core.SaveAll(); }
                return runtimeExe;
            }
            // A folder whose runtime reports another major, or fails to run, is removed so a fresh
            // download can replace it.
            try { Directory.Delete(runtimeDir, true); } catch { }
        }
        var arch = Environment.Is64BitOperatingSystem ? "x64" : "x86";
        var (okA, urlJson) = await DownloadService.GetString(
            $"https://api.adoptium.net/v3/assets/latest/{requiredMajor}/hotspot?architecture={arch}&image_type=jre&os=windows&vendor=eclipse", ct: ct);
        if (!okA || string.IsNullOrEmpty(urlJson)) { onProgress?.Invoke("Java 下载失败：获取 Adoptium 版本列表失败", 1.0); return null; }
        string? url = null;
        string? checksum = null;
        try
        {
            using var doc = JsonDocument.Parse(urlJson);
            // Expects a JSON array of assets and takes the first package whose name ends in .zip
            // or .tar.gz, with its checksum when that is a string. Malformed JSON leaves url null.
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                var link = el.GetProperty("binary").GetProperty("package").GetProperty("link");
                var name = el.GetProperty("binary").GetProperty("package").GetProperty("name").GetString() ?? "";
                if (name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase))
                {
                    url = link.GetString();
                    if (el.GetProperty("binary").GetProperty("package").TryGetProperty("checksum", out var sum) && sum.ValueKind == JsonValueKind.String)
                        checksum = sum.GetString();
                    break;
                }
            }
        }
        catch { }
        if (string.IsNullOrEmpty(url)) { onProgress?.Invoke("Java 下载失败：没有可用的 Windows 构建", 1.0); return null; }

        // Staged beside the runtime folder, on its volume, so the final Directory.Move does not
        // cross drives.
        var tempRoot = Path.GetDirectoryName(runtimeDir)!;
        // An eight-character random suffix keeps separate staging folders apart.
        var tempDir = Path.Combine(tempRoot, "novajava-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(tempDir);
        var archive = Path.Combine(tempDir, "temurin" + (url.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? ".zip" : ".tar.gz"));
        onProgress?.Invoke($"正在下载 Java {requiredMajor} 运行时…", 0.05);
        var zipVariant = false;
        // For a .tar.gz link, the same URL ending in .zip is tried first, and zipVariant records
        // whether that succeeded. Only if it fails is the .tar.gz itself downloaded.
        var ok = url.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
            ? await DownloadService.Download(url, archive, ct: ct)
            : (zipVariant = await DownloadService.Download(url.Replace(".tar.gz", ".zip"), archive.Replace(".tar.gz", ".zip"), ct: ct)) || await DownloadService.Download(url, archive, ct: ct);
        // The zip variant of a .tar.gz link is extracted as a zip, and the checksum of the .tar.gz
        // asset does not apply to it.
        if (zipVariant) { archive = archive.Replace(".tar.gz", ".zip"); checksum = null; }
        // These exits come before the try block, so the staging folder is deleted by hand here;
        // after that point, the finally block removes it.
        if (!ok) { onProgress?.Invoke("Java 下载失败", 1.0); try { Directory.Delete(tempDir, true); } catch { } return null; }
        // Without a checksum, verification is skipped; a read error inside MatchesSha256 counts as
        // a mismatch.
        if (!string.IsNullOrEmpty(checksum) && !await MatchesSha256(archive, checksum, ct))
        {
            onProgress?.Invoke("Java 下载失败：文件校验和不一致", 1.0);
            try { Directory.Delete(tempDir, true); } catch { }
            return null;
        }
        onProgress?.Invoke("解压 Java 运行时…", 0.7);
        try
        {
            var extractDir = Path.Combine(tempDir, "x");
            Directory.CreateDirectory(extractDir);
            // The synchronous TarFile extraction runs on the thread pool; ct can only stop it
            // before it starts.
            if (archive.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) ZipCompat.ExtractToDirectory(archive, extractDir, true);
            else await Task.Run(() =>
            {
                using var gz = new System.IO.Compression.GZipStream(File.OpenRead(archive), System.IO.Compression.CompressionMode.Decompress);
                System.Formats.Tar.TarFile.ExtractToDirectory(gz, extractDir, true);
            }, ct);
            // Archives usually wrap the runtime in a top-level folder, so the home is found by
            // search instead of assumed to be extractDir.
            var javaHome = FindJavaHome(extractDir, 0);
            // Returning here still runs the finally block, which deletes the staging folder.
            if (string.IsNullOrEmpty(javaHome)) { onProgress?.Invoke("Java 解压失败：找不到 bin/java.exe", 1.0); return null; }
            Directory.CreateDirectory(Path.GetDirectoryName(runtimeDir)!);
            try { if (Directory.Exists(runtimeDir)) Directory.Delete(runtimeDir, true); } catch { }
            // Directory.Move needs the destination to be absent, hence the delete just above.
            Directory.Move(javaHome, runtimeDir);
            // The moved runtime is run again to confirm the API delivered the requested major; a
            // mismatch deletes it and reports the number found, -1 if it would not run.
            var major = await DetectViaExe(runtimeExe);
            if (major != requiredMajor)
            {
                onProgress?.Invoke($"下载的 Java 实际是 {major}，与要求 {requiredMajor} 不符", 1.0);
                try { Directory.Delete(runtimeDir, true); } catch { }
                return null;
            }
            var entry2 = new JavaVersionEntry { Name = $"Java {requiredMajor} — {runtimeDir}", JavaPath = runtimeExe, Major = requiredMajor };
            if (!settings.Javas.Any(j => j.JavaPath.Equals(runtimeExe, StringComparison.OrdinalIgnoreCase))) { settings.Javas.Add(entry2); Core.SaveAll(); }
            onProgress?.Invoke($"Java {requiredMajor} 已就绪", 1.0);
            return runtimeExe;
        }
        catch (Exception ex) { onProgress?.Invoke($"Java 安装失败: {ex.Message}", 1.0); return null; }
        finally { try { Directory.Delete(tempDir, true); } catch { } }
    }

    private static async Task<bool> MatchesSha256(string file, string expected, CancellationToken ct)
    {
        try
        {
            await using var fs = File.OpenRead(file);
            var hash = await SHA256.HashDataAsync(fs, ct);
            // Convert.ToHexString gives uppercase hex, so the trimmed expected value is compared
            // ignoring case. Any I/O error or cancellation returns false.
            return string.Equals(Convert.ToHexString(hash), expected.Trim(), StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Depth-first search for the first folder containing bin\java.exe, at most five levels below
    /// the start, in Directory.GetDirectories order.
    /// </summary>
    private static string? FindJavaHome(string dir, int depth)
    {
        try
        {
            if (depth > 5) return null;
            if (File.Exists(Path.Combine(dir, "bin", "java.exe"))) return dir;
            foreach (var sub in Directory.GetDirectories(dir)) { var r = FindJavaHome(sub, depth + 1); if (r != null) return r; }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Unlike DetectViaExe, only stderr is read, and the result is just whether it contains the
    /// word version. The 8-second limit is linked to the caller's token, so either one ends the
    /// wait and kills the process tree.
    /// </summary>
    public static async Task<bool> ValidateJava(string javaExe, CancellationToken ct = default)
    {
        try
        {
            var psi = new ProcessStartInfo(javaExe, "-version") { UseShellExecute = false, RedirectStandardError = true, CreateNoWindow = true };
            using var proc = Process.Start(psi);
            if (proc == null) return false;
            var errT = proc.StandardError.ReadToEndAsync(ct);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(8000);
            try { await proc.WaitForExitAsync(cts.Token); }
            catch (OperationCanceledException) { try { if (!proc.HasExited) ProcessCompat.KillTree(proc); } catch { } try { await proc.WaitForExitAsync(); } catch { } try { await errT; } catch { } return false; }
            return (await errT).Contains("version");
        }
        catch { return false; }
    }
}
