/*
 * Prepares and starts a Minecraft Java process for one instance and streams its output back
 * through OnEvent. Launch resolves the version chain and extracts native libraries only when their
 * signature changed. It then runs PreflightAsync to verify and re-download the client jar,
 * libraries, asset index and asset objects. After that it builds the classpath, picks or downloads
 * a Java runtime, checks the account, and assembles JVM and game arguments by substituting ${...}
 * placeholders. Once the process starts, PumpOutput drains stdout and stderr in the background,
 * keeps recent masked lines for crash analysis, and records the end of the run; Kill sets a flag
 * it reads so a user-ended run is not treated as a crash.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using NovaLauncher.Models;

namespace NovaLauncher.Services;

/// <summary>
/// Minecraft 启动流:Java → Natives → 解析 JVM/游戏参数 → 启动进程 → 输出流
/// </summary>
public class LaunchService
{
    /// <summary>
    /// The flag group keeps the whitespace after --accessToken or --session, so only the value that
    /// follows is replaced.
    /// </summary>
    private static readonly Regex TokenRx = new(@"(?<flag>--accessToken\s+|--session\s+)(?<val>\S+)", RegexOptions.Compiled);
    /// <summary>
    /// Keeps the first 6 and last 4 characters and stars the middle; a value of 10 characters or
    /// fewer becomes all stars. Example: the 14-character "abcdef1234wxyz" gives 14 - 10 = 4 stars,
    /// so "abcdef****wxyz".
    /// </summary>
    private static string MaskValue(string v) => v.Length <= 10 ? new string('*', v.Length) : v[..6] + new string('*', v.Length - 10) + v[^4..];
    /// <summary>
    /// Null input returns "" and empty input returns itself; otherwise each match is rewritten as
    /// its flag plus the masked value.
    /// </summary>
    private static string MaskSensitive(string text) => string.IsNullOrEmpty(text) ? text ?? "" : TokenRx.Replace(text, m => m.Groups["flag"].Value + MaskValue(m.Groups["val"].Value));

    /// <summary>
    /// Receives info, error, log, launched and exit events. It is also invoked from the output pump
    /// after Launch has returned, and a null value simply drops events.
    /// </summary>
    public Action<LaunchEvent>? OnEvent;
    /// <summary>最近一次用于启动的完整命令行，遮蔽会话令牌。</summary>
    public string LastCommand { get; private set; } = "";
    /// <summary>
    /// Holds the last 2000 masked lines from both streams. It is locked because the stdout and
    /// stderr pumps append concurrently, and CrashAnalyzer reads it after the process exits.
    /// </summary>
    private readonly List<string> OutputLines = new();
    /// <summary>
    /// Set when the process starts and passed to RecordEnd to time the run.
    /// </summary>
    private DateTime _startedAt;
    /// <summary>
    /// Set by Kill; when true, PumpOutput skips crash analysis and the crash notice.
    /// </summary>
    private bool _killedByUser;
    /// <summary>
    /// Last progress fraction that produced an event; it drives the 5 percent throttle in
    /// PreflightAsync.
    /// </summary>
    private double _lastReported;

    public LaunchService() { }

    /// <summary>
    /// Returns true once the Java process has started, not when the game ends; every failure path
    /// reports an "error" event and returns false. The order matters: natives and the jar candidate
    /// come first, preflight repair before the classpath is built, and the account is fixed before
    /// placeholders are substituted.
    /// </summary>
    public async Task<bool> Launch(InstanceInfo instance, LauncherSettings settings, LauncherAccounts accounts,
                                   CancellationToken ct, IEnumerable<string>? extraGameArgs = null)
    {
        // —— 本版本已在运行则拒绝（进程追踪）——
        if (Core.IsInstanceRunning(instance.Id))
        { OnEvent?.Invoke(new LaunchEvent { Type = "error", Text = "该版本已在运行中，不能重复启动（可在控制台结束进程后再试）。" }); return false; }

        // —— 应用实例级 Java/内存设置（覆盖全局）——
        settings = ApplyInstanceOverrides(instance, settings);

        // —— 解析版本 / 继承链 ——
        VersionInfo merged; string jarSourceId;
        // Any exception while resolving the inheritance chain aborts the launch; jarSourceId names
        // the version whose jar is used when merged.Jar is empty.
        try { (merged, jarSourceId) = VersionResolver.ResolveChain(settings.GamePath, instance.Id); }
        catch (Exception ex)
        { OnEvent?.Invoke(new LaunchEvent { Type = "error", Text = "读取版本信息失败: " + ex.Message }); return false; }

        // 库、原生库、资源一律从主游戏目录共享（游戏运行目录仍按实例需求决定）
        var gameRoot = settings.GamePath;
        // Only the working directory follows isolation; libraries, native jars and assets are
        // always taken from gameRoot.
        var gameDir = instance.Isolated ? instance.Path : settings.GamePath;

        // 下载复用根目录设为主游戏目录
        DownloadService.Reuse = null;
        // Points download reuse at the shared root before preflight schedules any repairs.
        DownloadService.ReuseRoot = gameRoot;

        // The extracted natives live under instance.Path even when the instance is not isolated.
        var nativesDir = Path.Combine(instance.Path, "natives");
        // A case-insensitive set, so a jar listed twice in the merged chain is extracted once.
        var nativeLibs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var lib in merged.Libraries ?? new List<LibraryInfo>())
        {
            // Uses the same rule filter as the classpath and preflight steps, so all three see the
            // same library set.
            if (lib.Rules != null && !RuleEvaluator.Evaluate(lib.Rules)) continue;
            string? classifier = null;
            // The older format maps an OS key to a classifier, and only the "windows" key is
            // looked up; newer formats encode natives in the library name instead.
            bool hasNative = lib.Natives != null && lib.Natives.TryGetValue("windows", out classifier) && !string.IsNullOrEmpty(classifier);
            bool isNativeName = lib.Name.Contains(":natives-windows", StringComparison.OrdinalIgnoreCase);
            if (hasNative || isNativeName)
            {
                // The classifier is passed only in the map case; a name-based native library uses
                // its plain artifact path.
                var path = FindLibPath(gameRoot, lib, hasNative ? classifier : null);
                // Only jars that already exist on disk are recorded for extraction.
                if (File.Exists(path)) nativeLibs.Add(path);
            }
        }
        if (nativeLibs.Count == 0)
        {
            // 没有需要解压的 natives（现代加载器把原生库直接放在 classpath）：
            // 不去重解（会反复重解数百 MB），有目录就直接用，只有完全缺失才建空目录
            Directory.CreateDirectory(nativesDir);
        }
        else
        {
            // The signature joins each jar's full path, byte length and UTC write ticks with "|";
            // if a file cannot be read, its raw path is used, so a changed jar triggers
            // re-extraction.
            var nativeSig = string.Join("|", nativeLibs.Select(p => { try { var f = new FileInfo(p); return f.FullName + ":" + f.Length + ":" + f.LastWriteTimeUtc.Ticks; } catch { return p; } }));
            var sigPath = Path.Combine(nativesDir, ".nova-natives.sig");
            bool ok = false;
            // Any exception during the check counts as a mismatch and forces re-extraction.
            try { ok = Directory.Exists(nativesDir) && File.Exists(sigPath) && File.ReadAllText(sigPath) == nativeSig && Directory.EnumerateFiles(nativesDir).Any(); } catch { }
            if (!ok)
            {
                // The whole directory is cleared so natives from an earlier set do not linger; a
                // failed delete is ignored and extraction goes into whatever remains.
                try { if (Directory.Exists(nativesDir)) Directory.Delete(nativesDir, true); } catch { }
                Directory.CreateDirectory(nativesDir);
                OnEvent?.Invoke(new LaunchEvent { Type = "info", Text = "解压 Natives..." });
                bool nativesFailed = false;
                // Each jar is extracted on its own, and a failure is reported as info rather than
                // an error, so the launch continues.
                foreach (var native in nativeLibs)
                    try { FileUtil.ExtractNatives(native, nativesDir); }
                    catch (Exception nx) { nativesFailed = true; OnEvent?.Invoke(new LaunchEvent { Type = "info", Text = $"Natives 解压失败（{Path.GetFileName(native)}）：{nx.Message}，可能影响部分功能" }); }
                // 只在全部成功时才写校验标记，否则下次必重解压
                if (!nativesFailed) { try { File.WriteAllText(sigPath, nativeSig); } catch { } }
            }
        }

        // —— 客户端 jar ——
        var rawJar = FindClientJar(gameRoot, instance, merged, jarSourceId);
        // Empty only when no candidate path could be built; a path that does not exist passes here
        // so preflight can repair it, and it is checked again afterwards.
        if (string.IsNullOrEmpty(rawJar))
        { OnEvent?.Invoke(new LaunchEvent { Type = "error", Text = "缺少客户端 jar 文件，请重新安装该版本（版本: " + instance.Id + "）" }); return false; }
        var jarPath = rawJar;

        // —— 即时自检：预检完整性，损坏/缺失自动修复（而非让你去校验）——
        if (!await PreflightAsync(settings.GamePath, instance, merged, jarPath, settings, gameDir, ct)) return false;
        // Rechecked because preflight only downloads the jar when the version metadata has a
        // client URL.
        if (!File.Exists(jarPath)) { OnEvent?.Invoke(new LaunchEvent { Type = "error", Text = "客户端 jar 修复失败，请到下载页重装（版本: " + instance.Id + "）" }); return false; }

        // —— classpath ——
        var classpath = new List<string>();
        // Deduplicates case-insensitively and keeps first-seen order, so classpath order follows
        // the merged library list.
        var addedCp = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var lib in merged.Libraries ?? new List<LibraryInfo>())
        {
            if (lib.Rules != null && !RuleEvaluator.Evaluate(lib.Rules)) continue;
            // With no classifier this resolves the artifact path; missing files are left off the
            // classpath silently.
            var p = FindLibPath(gameRoot, lib);
            if (!string.IsNullOrEmpty(p) && File.Exists(p) && addedCp.Add(p)) classpath.Add(p);
        }
        // The client jar goes last, unless a library already added the same path.
        if (addedCp.Add(jarPath)) classpath.Add(jarPath);

        // —— 解析 Java ——
        try { if (settings.Javas.Count == 0) settings.Javas = await JavaService.ScanJavas(settings); } catch { }
        // The required Java version is derived from the merged metadata and the instance id.
        var required = JavaRequirement.Resolve(merged, instance.Id);
        // The configured JavaPath is passed as a preference; a null result becomes "" so the
        // auto-download branch below runs.
        var javaExe = JavaService.BestJavaFor(settings.Javas, required, settings.JavaPath) ?? "";
        if (string.IsNullOrEmpty(javaExe))
        {
            OnEvent?.Invoke(new LaunchEvent { Type = "info", Text = $"没有满足要求的 Java {required}，尝试自动下载运行时…" });
            // The progress callback forwards messages only while p < 1, so the completion report
            // is not shown twice.
            javaExe = await JavaService.EnsureJavaAsync(required, settings, (msg, p) => { if (p < 1) OnEvent?.Invoke(new LaunchEvent { Type = "info", Text = msg }); }, ct);
            if (string.IsNullOrEmpty(javaExe))
            { OnEvent?.Invoke(new LaunchEvent { Type = "error", Text = $"自动下载 Java {required} 失败。请安装 Java 或在「设置 → Java 管理」添加后再试。" }); return false; }
            OnEvent?.Invoke(new LaunchEvent { Type = "info", Text = "使用自动下载的 Java " + javaExe });
        }

        // —— 选账号 ——
        Account? main;
        // An explicit selection must still exist; a stale id aborts instead of falling back to
        // another account.
        if (!string.IsNullOrEmpty(accounts.SelectedId))
        {
            main = accounts.Accounts.FirstOrDefault(a => a.Id == accounts.SelectedId);
            if (main == null) { OnEvent?.Invoke(new LaunchEvent { Type = "error", Text = "当前选中的账号已不存在，请到「账号」页面重新选择后再启动。" }); return false; }
        }
        else
        {
            // With no selection, the first account is used and its id is written back to
            // SelectedId.
            main = accounts.Accounts.FirstOrDefault();
            if (main == null) { OnEvent?.Invoke(new LaunchEvent { Type = "error", Text = "尚未创建游戏档案，请先在“账号”页面添加。" }); return false; }
            accounts.SelectedId = main.Id;
        }

        // 启动前校验：微软档案须有 UUID，并校验正版会话
        if (main.Type == "msa")
        {
            // The UUID is normalized first, and the empty check applies to the normalized value.
            main.Uuid = OfflineAccountHelper.NormalizeUuid(main.Uuid);
            if (string.IsNullOrEmpty(main.Uuid))
            {
                OnEvent?.Invoke(new LaunchEvent { Type = "error", Text = "微软账号缺少 UUID，请重新登录微软账号后再启动。" });
                return false;
            }
            OnEvent?.Invoke(new LaunchEvent { Type = "info", Text = "正在校验正版会话…" });
            // The message from VerifySessionAsync is shown as info on success and as an error on
            // failure.
            var (ok, msg) = await Core.Msa.VerifySessionAsync(main, ct);
            OnEvent?.Invoke(new LaunchEvent { Type = ok ? "info" : "error", Text = msg });
            if (!ok) return false;
            // State is saved only after a successful verification.
            Core.SaveAll();
        }
        else
        {
            // An offline account without a UUID gets one derived from its name; an existing one is
            // only normalized.
            main.Uuid = string.IsNullOrEmpty(main.Uuid) ? OfflineAccountHelper.OfflineUuid(main.Name) : OfflineAccountHelper.NormalizeUuid(main.Uuid);
        }

        // Joined with the platform path separator, which is ';' on Windows.
        var cpArg = string.Join(Path.PathSeparator.ToString(), classpath);
        // These flags feed rule evaluation for argument entries. Only custom resolution (which
        // needs both width and height above 0) and fullscreen can be true.
        var features = new Dictionary<string, bool>
        {
            ["is_demo_user"] = false,
            ["has_custom_resolution"] = settings.GameWidth > 0 && settings.GameHeight > 0,
            ["is_fullscreen"] = settings.FullScreen,
            ["has_quick_plays_support"] = false,
            ["is_quick_play_singleplayer"] = false,
            ["is_quick_play_multiplayer"] = false,
            ["is_quick_play_realms"] = false,
        };

        var javaArgs = new List<string>();
        OnEvent?.Invoke(new LaunchEvent { Type = "info", Text = "使用 " + javaExe });
        var gameArgs = new List<string>();
        // The modern "arguments.game" list takes precedence; the legacy minecraftArguments string
        // is used only when that list is absent or empty.
        if (merged.Arguments?.Game is { Count: > 0 } ga)
            foreach (var avg in ga) { if (avg.Rules != null && !RuleEvaluator.Evaluate(avg.Rules, features)) continue; gameArgs.AddRange(avg.GetValues()); }
        else if (!string.IsNullOrWhiteSpace(merged.MinecraftArguments))
        {
            gameArgs.AddRange(SplitArgs(merged.MinecraftArguments!));
            // The legacy string has no rule-driven fullscreen argument, so the flag is added by
            // hand if it is missing.
            if (settings.FullScreen && !gameArgs.Contains("--fullscreen")) gameArgs.Add("--fullscreen");
        }
        var jvmArgs = new List<string>();
        // Without a JVM argument list, the library path and classpath are added directly, because
        // no template supplies them as placeholders.
        if (merged.Arguments?.Jvm is { Count: > 0 } ja)
            foreach (var avj in ja) { if (avj.Rules != null && !RuleEvaluator.Evaluate(avj.Rules, features)) continue; jvmArgs.AddRange(avj.GetValues()); }
        else { jvmArgs.Add("-Djava.library.path=" + nativesDir); jvmArgs.Add("-cp"); jvmArgs.Add(cpArg); }

        // Placeholders are substituted one argument at a time through Substitute.
        var substitutedJvm = jvmArgs.Select(g => Substitute(g, main!, merged, nativesDir, gameDir, settings, cpArg)).ToList();
        // Defaults are added only when the version's arguments lack them. Example: MaxMemory 300
        // gives -Xmx512m, because of the 512 floor.
        if (!substitutedJvm.Any(a => a.StartsWith("-Xmx", StringComparison.OrdinalIgnoreCase))) substitutedJvm.Add($"-Xmx{Math.Max(512, settings.MaxMemory)}m");
        // The initial heap is min(MinMemory, MaxMemory) with a floor of 128. Example: Min 4096 and
        // Max 2048 give -Xms2048m; Min 0 gives -Xms128m.
        if (!substitutedJvm.Any(a => a.StartsWith("-Xms", StringComparison.OrdinalIgnoreCase))) substitutedJvm.Add($"-Xms{Math.Max(128, Math.Min(settings.MinMemory, settings.MaxMemory))}m");
        if (!substitutedJvm.Any(a => a.Contains("UseG1GC", StringComparison.OrdinalIgnoreCase))) substitutedJvm.Add("-XX:+UseG1GC");
        // Adds a flag only when no existing argument contains the match text, case-insensitively,
        // so version-supplied values are left untouched.
        void Jvm(string flag, string match) { if (!substitutedJvm.Any(a => a.Contains(match, StringComparison.OrdinalIgnoreCase))) substitutedJvm.Add(flag); }
        Jvm("-XX:+UnlockExperimentalVMOptions", "UnlockExperimentalVMOptions");
        Jvm("-XX:+ParallelRefProcEnabled", "ParallelRefProcEnabled");
        Jvm("-XX:MaxGCPauseMillis=200", "MaxGCPauseMillis");
        Jvm("-XX:+DisableExplicitGC", "DisableExplicitGC");
        Jvm("-XX:G1NewSizePercent=20", "G1NewSizePercent");
        Jvm("-XX:G1MaxNewSizePercent=40", "G1MaxNewSizePercent");
        Jvm("-XX:G1ReservePercent=20", "G1ReservePercent");
        Jvm("-XX:G1HeapWastePercent=5", "G1HeapWastePercent");
        Jvm("-XX:G1MixedGCCountTarget=4", "G1MixedGCCountTarget");
        Jvm("-XX:InitiatingHeapOccupancyPercent=15", "InitiatingHeapOccupancyPercent");
        Jvm("-XX:G1MixedGCLiveThresholdPercent=90", "G1MixedGCLiveThresholdPercent");
        Jvm("-XX:G1RSetUpdatingPauseTimePercent=5", "G1RSetUpdatingPauseTimePercent");
        Jvm("-XX:SurvivorRatio=32", "SurvivorRatio");
        Jvm("-XX:MaxTenuringThreshold=1", "MaxTenuringThreshold");
        Jvm("-XX:+PerfDisableSharedMem", "PerfDisableSharedMem");
        // Uses the same 512 MB floor as -Xmx, so the region size matches the heap actually
        // requested.
        var heapMb = Math.Max(512, settings.MaxMemory);
        // The region size steps with the heap. Example: 2048 MB gives 2M, 6144 MB gives 4M, 10240
        // MB gives 8M, and 16384 MB or more gives 16M.
        var region = heapMb >= 16384 ? "16M" : heapMb >= 8192 ? "8M" : heapMb >= 4096 ? "4M" : "2M";
        Jvm("-XX:G1HeapRegionSize=" + region, "G1HeapRegionSize");
        // The brand falls back to "Nova Launcher" when LauncherName is empty, the same default
        // Substitute uses.
        if (!substitutedJvm.Any(a => a.StartsWith("-Dminecraft.launcher.brand", StringComparison.OrdinalIgnoreCase))) substitutedJvm.Add("-Dminecraft.launcher.brand=" + (string.IsNullOrEmpty(settings.LauncherName) ? "Nova Launcher" : settings.LauncherName));
        if (!substitutedJvm.Any(a => a.StartsWith("-Dminecraft.launcher.version", StringComparison.OrdinalIgnoreCase))) substitutedJvm.Add("-Dminecraft.launcher.version=1.0");
        // 用户自定义 JVM 参数（追加在末尾，可覆盖默认，如 -Xmx、-D、GC 调优）
        if (!string.IsNullOrEmpty(instance.JvmArgs))
            substitutedJvm.AddRange(SplitArgs(instance.JvmArgs));
        // Game arguments use the same substitution map as the JVM arguments.
        var substitutedGame = gameArgs.Select(g => Substitute(g, main!, merged, nativesDir, gameDir, settings, cpArg)).ToList();

        // Runs after substitution so the account's values overwrite whatever the template
        // produced, and adds any auth flag the template lacks.
        EnsureAuthArguments(substitutedGame, main);

        // 自定义游戏参数（追加）与临时游戏参数（联机入口等）
        if (!string.IsNullOrEmpty(instance.GameArgs))
            substitutedGame.AddRange(SplitArgs(instance.GameArgs));
        // Temporary arguments are appended last and are not deduplicated against earlier ones.
        if (extraGameArgs != null) substitutedGame.AddRange(extraGameArgs);

        // Checked only after all arguments are assembled; a missing main class still aborts before
        // anything starts.
        if (string.IsNullOrEmpty(merged.MainClass))
        {
            OnEvent?.Invoke(new LaunchEvent { Type = "error", Text = "版本数据缺少 MainClass，无法启动。请重新下载该版本。" });
            return false;
        }

        // 按设置强制把游戏语言设为简体中文
        if (settings.ForceChinese) EnsureChineseLanguage(gameDir, OnEvent);

        // —— 启动(强制 UTF-8，避免中文乱码) ——
        var psi = new ProcessStartInfo(javaExe ?? "java") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true, WorkingDirectory = gameDir, StandardErrorEncoding = Encoding.UTF8, StandardOutputEncoding = Encoding.UTF8 };
        // The final order is JVM arguments, then the main class, then game arguments.
        var allArgs = substitutedJvm.Concat(new[] { merged.MainClass! }).Concat(substitutedGame).ToList();
        // ArgumentList passes each item as a separate argument, so values with spaces need no
        // quoting here, unlike the display string below.
        foreach (var a in allArgs) psi.ArgumentList.Add(a);

        // This string is only for display and LastCommand; QuoteArg wraps items that contain
        // spaces and does not escape embedded quotes.
        var cmd = (javaExe ?? "java") + " " + string.Join(" ", allArgs.Select(QuoteArg));
        OnEvent?.Invoke(new LaunchEvent { Type = "info", Text = $"启动参数: {merged.MainClass}  (classpath {classpath.Count} 项, 内存 {settings.MaxMemory}MB)" });
        // Masked before storing, so the token after --accessToken is never kept in full.
        LastCommand = MaskSensitive(cmd);

        Process? proc;
        // A start failure, such as a bad Java path, is reported as an error event.
        try { proc = Process.Start(psi); }
        catch (Exception ex) { OnEvent?.Invoke(new LaunchEvent { Type = "error", Text = "启动进程失败: " + ex.Message }); return false; }
        if (proc == null)
        { OnEvent?.Invoke(new LaunchEvent { Type = "error", Text = "启动进程失败：未能创建 Java 进程" }); return false; }

        // Registering the process lets Kill target it and makes IsInstanceRunning block a second
        // launch.
        Core.CurrentGameProcess = proc;
        Core.MarkRunning(instance.Id, proc);
        _startedAt = DateTime.Now;
        GameRunHistory.RecordStart(instance);
        // The launched event carries the process id as text.
        OnEvent?.Invoke(new LaunchEvent { Type = "launched", Text = proc.Id.ToString() });

        // Not awaited, so Launch returns while the output is still being read; PumpOutput catches
        // its own exceptions.
        _ = PumpOutput(proc, instance.Id);
        return true;
    }

    /// <summary>结束进程(杀进程树)</summary>
    public void Kill()
    {
        // The flag is set before killing so PumpOutput treats the exit as user-initiated.
        _killedByUser = true;
        // Only the most recently started process is targeted, and kill errors are swallowed.
        try { if (Core.CurrentGameProcess != null) ProcessCompat.KillTree(Core.CurrentGameProcess); } catch { }
    }

    /// <summary>
    /// Returns the shared settings object unchanged when the instance overrides nothing. Otherwise
    /// it works on a JSON round-trip copy, so the global memory and Java values are not changed.
    /// </summary>
    private static LauncherSettings ApplyInstanceOverrides(InstanceInfo instance, LauncherSettings settings)
    {
        // JvmArgs and GameArgs are part of the check, but Launch applies them itself from the
        // instance.
        if (instance.MaxMemory <= 0 && instance.MinMemory <= 0 && string.IsNullOrEmpty(instance.JavaPath)
            && string.IsNullOrEmpty(instance.JvmArgs) && string.IsNullOrEmpty(instance.GameArgs))
            return settings;
        LauncherSettings s;
        try { s = JsonSerializer.Deserialize<LauncherSettings>(JsonSerializer.Serialize(settings)) ?? settings; }
        catch { s = settings; }
        // Only positive values override, so 0 means the global setting applies.
        if (instance.MaxMemory > 0) s.MaxMemory = instance.MaxMemory;
        if (instance.MinMemory > 0) s.MinMemory = instance.MinMemory;
        if (!string.IsNullOrEmpty(instance.JavaPath)) s.JavaPath = instance.JavaPath;
        return s;
    }

    /// <summary>
    /// Candidates are tried in order: the jar-source version under versions, the jar in the
    /// instance folder, then up to six inheritsFrom ancestors. The first one that exists wins.
    /// </summary>
    private string FindClientJar(string root, InstanceInfo instance, VersionInfo merged, string jarSourceId)
    {
        var candidates = new List<string>();
        // merged.Jar, when set, names the version whose jar is shared.
        var jarId = !string.IsNullOrEmpty(merged.Jar) ? merged.Jar! : jarSourceId;
        if (!string.IsNullOrEmpty(jarId)) candidates.Add(Path.Combine(root, "versions", jarId, jarId + ".jar"));
        candidates.Add(Path.Combine(instance.Path, instance.Id + ".jar"));
        var p = merged.InheritsFrom; int d = 0;
        // d++ < 6 caps the walk at six ancestors, which also stops a cyclic inheritsFrom chain.
        while (!string.IsNullOrEmpty(p) && d++ < 6) { candidates.Add(Path.Combine(root, "versions", p, p + ".jar")); p = VersionResolver.LoadVersion(root, p)?.InheritsFrom; }
        foreach (var c in candidates) if (File.Exists(c)) return c;
        // Returning the first candidate even when it is missing gives preflight a destination path
        // to download into.
        return candidates.FirstOrDefault() ?? "";
    }

    /// <summary>
    /// Used only for the display command string.
    /// </summary>
    private static string QuoteArg(string arg) => arg.Contains(" ") ? "\"" + arg + "\"" : arg;

    /// <summary>
    /// Waits for both streams to reach end of stream before waiting for exit, then reports the exit
    /// code. The finally block always marks the instance stopped.
    /// </summary>
    private async Task PumpOutput(Process proc, string instanceId)
    {
        // Stays null if an exception occurs, and null is not equal to 0, so such a run is analyzed
        // as a crash unless the user killed it.
        int? exitCode = null;
        try
        {
            var t1 = PumpStream(proc.StandardOutput);
            var t2 = PumpStream(proc.StandardError);
            await Task.WhenAll(t1, t2);
            await proc.WaitForExitAsync();
            exitCode = proc.ExitCode;
            OnEvent?.Invoke(new LaunchEvent { Type = "exit", Text = proc.ExitCode.ToString() });
        }
        catch (Exception ex) { OnEvent?.Invoke(new LaunchEvent { Type = "error", Text = "进程异常: " + ex.Message }); }
        finally
        {
            Core.MarkStopped(instanceId);
            CrashHint? crash = null;
            // A crash is considered only when the user did not kill the process and the exit code
            // is non-zero or unknown.
            if (!_killedByUser && exitCode != 0)
            {
                // Analysis reads the recent masked output collected by PumpStream.
                crash = CrashAnalyzer.Analyze(OutputLines);
                try { LogBus.NotifyCrash("游戏异常退出（退出码 " + (exitCode?.ToString() ?? "未知") + "）"); } catch { }
            }
            GameRunHistory.RecordEnd(instanceId, instanceId, _startedAt, exitCode, _killedByUser, crash?.Title ?? "");
            if (crash != null) OnEvent?.Invoke(new LaunchEvent { Type = "log", Text = "[Nova 崩溃分析] " + crash.Title + " —— " + crash.Solution });
        }
    }

    /// <summary>
    /// Reads until ReadLineAsync returns null at end of stream.
    /// </summary>
    private async Task PumpStream(StreamReader reader)
    {
        while (true)
        {
            var line = await reader.ReadLineAsync();
            if (line == null) break;
            // Each line is masked before it is buffered or emitted, so no log event carries a full
            // token.
            var safe = MaskSensitive(line);
            // Capped at 2000 entries by dropping the oldest line.
            lock (OutputLines) { OutputLines.Add(safe); if (OutputLines.Count > 2000) OutputLines.RemoveAt(0); }
            OnEvent?.Invoke(new LaunchEvent { Type = "log", Text = safe });
        }
    }

    // ------------------------------------------------------------------
    // 即时自检：启动前校验客户端 / 资源 / 依赖库，损坏或缺失则自动修复
    // ------------------------------------------------------------------

    /// <summary>校验游戏必须的文件（客户端 jar / 资源索引 / 库文件），
    /// 缺失或校验失败就批量重下自动修复，确保能跑起来而不是崩。
    /// 磁盘不足 / 写权限不足会直接拦截并说明原因，不让游戏白白失败。</summary>
    private async Task<bool> PreflightAsync(string gameRoot, InstanceInfo instance, VersionInfo merged, string jarPath, LauncherSettings settings, string gameDir, CancellationToken ct)
    {
        OnEvent?.Invoke(new LaunchEvent { Type = "info", Text = "校验游戏文件完整性…" });

        // ① 磁盘空间 / ② 写权限（损坏的实例无法补全文件，提前明确拦截）
        try
        {
            // Checks the drive that holds the full path of the game root.
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(gameRoot))!);
            // The threshold is 512 MiB: 512 × 1024 × 1024 bytes.
            if (drive.AvailableFreeSpace < 512L * 1024 * 1024)
            { OnEvent?.Invoke(new LaunchEvent { Type = "error", Text = "磁盘剩余空间不足 512MB，无法启动" }); return false; }
            // A file is created and deleted as a write test; any exception in this outer block,
            // including from DriveInfo, is reported as an unwritable directory.
            var probe = Path.Combine(gameRoot, ".nova-write-probe");
            File.WriteAllText(probe, "ok"); File.Delete(probe);
            // ③ 模组多→堆内存：≥40 个建议 4G，≥120 个建议 6G
            try
            {
                // The mods folder follows isolation, the same way gameDir does.
                var modsDir = instance.Isolated ? Path.Combine(instance.Path, "mods") : Path.Combine(gameRoot, "mods");
                // Counts every file except those ending in .disabled.
                int mc = 0; if (Directory.Exists(modsDir)) mc = Directory.GetFiles(modsDir, "*").Count(f => !f.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase));
                // Example: 40 mods suggests 4096 MB and 150 mods suggests 6144 MB. The hint is
                // advisory only and never blocks the launch.
                int recMb = mc >= 120 ? 6144 : mc >= 40 ? 4096 : 0;
                if (recMb > 0 && settings.MaxMemory < recMb)
                    OnEvent?.Invoke(new LaunchEvent { Type = "info", Text = $"提示: 已检测到 {mc} 个模组，建议把 Java 内存调到 {recMb}MB 以上（当前 {settings.MaxMemory}MB）" });
            }
            catch { }
        }
        catch (Exception ex)
        { OnEvent?.Invoke(new LaunchEvent { Type = "error", Text = "游戏目录不可写（" + ex.Message + "）。请更换目录或以管理员运行。" }); return false; }

        // Repair jobs collect the URL, destination and optional SHA1; library tasks add to this
        // list under a lock.
        var jobs = new List<(string url, string dest, string? sha1)>();
        // 客户端 jar
        if (merged.Downloads?.Client is { } cdl && !string.IsNullOrEmpty(cdl.Url))
        {
            // When no SHA1 is given, the jar only has to exist; verification goes through
            // FileVerifyCache.
            var jarOk = File.Exists(jarPath) && (string.IsNullOrEmpty(cdl.Sha1) || await FileVerifyCache.VerifyAsync(jarPath, cdl.Sha1, ct));
            if (!jarOk) { DownloadService.HintSize(cdl.Url, cdl.Size); jobs.Add((cdl.Url, jarPath, cdl.Sha1)); }
        }
        // 依赖库：校验并行（快速启动用宽一点的并发），用 SemaphoreSlim 限流，jobs 上锁
        var libGate = new SemaphoreSlim(Core.Settings.FastLaunch ? 8 : 1);
        // One task per library; the gate below limits how many verify at once.
        var libraryChecks = new List<Task>();
        foreach (var lib in merged.Libraries ?? new List<LibraryInfo>())
        {
            // The task is created with ct, and a cancellation surfaces as an exception from the
            // WhenAll below.
            libraryChecks.Add(Task.Run(async () =>
            {
                // With FastLaunch up to 8 libraries verify concurrently; otherwise only 1 does.
                await libGate.WaitAsync(ct);
                try
                {
                    // Uses the same rule filter as the classpath, so skipped libraries are never
                    // repaired.
                    if (lib.Rules != null && !RuleEvaluator.Evaluate(lib.Rules)) return;
                    // The artifact is queued when its file is missing or its SHA1 does not match.
                    if (lib.Downloads?.Artifact is { } a && !string.IsNullOrEmpty(a.Url))
                    { var p = FindLibPath(gameRoot, lib); if (!string.IsNullOrEmpty(p) && !(File.Exists(p) && (string.IsNullOrEmpty(a.Sha1) || await FileVerifyCache.VerifyAsync(p, a.Sha1, ct)))) { DownloadService.HintSize(a.Url, a.Size); lock (jobs) jobs.Add((a.Url, p, a.Sha1)); } }
                    // The windows native classifier is checked the same way as in the natives
                    // extraction step.
                    if (lib.Natives != null && lib.Natives.TryGetValue("windows", out var cls) && !string.IsNullOrEmpty(cls) && lib.Downloads?.Classifiers?.GetValueOrDefault(cls) is { } na && !string.IsNullOrEmpty(na.Url))
                    { var p = FindLibPath(gameRoot, lib, cls); if (!string.IsNullOrEmpty(p) && !(File.Exists(p) && (string.IsNullOrEmpty(na.Sha1) || await FileVerifyCache.VerifyAsync(p, na.Sha1, ct)))) { DownloadService.HintSize(na.Url, na.Size); lock (jobs) jobs.Add((na.Url, p, na.Sha1)); } }
                }
                finally { libGate.Release(); }
            }, ct));
        }
        // All library checks must finish before jobs is read.
        await Task.WhenAll(libraryChecks);
        // 资源索引：缺失或校验失败则加入修复队列
        var indexId = merged.AssetIndex?.Id ?? merged.Assets ?? "legacy";
        // The index id falls back to Assets and then to "legacy", the same as in
        // CollectAssetJobsAsync.
        var assets = Path.Combine(gameRoot, "assets", "indexes", indexId + ".json");
        // The index is repaired only when the metadata provides a download URL.
        if (merged.AssetIndex is { Url: not null } ai && !string.IsNullOrEmpty(ai.Url))
        {
            var idxOk = File.Exists(assets) && (string.IsNullOrEmpty(ai.Sha1) || await FileVerifyCache.VerifyAsync(assets, ai.Sha1, ct));
            if (!idxOk) { DownloadService.HintSize(ai.Url, ai.Size); jobs.Add((ai.Url, assets, ai.Sha1)); }
        }
        // The jar, libraries and index are repaired in one batch with a concurrency of 6.
        if (jobs.Count > 0)
        {
            OnEvent?.Invoke(new LaunchEvent { Type = "info", Text = $"检测到 {jobs.Count} 个损坏/缺失文件，自动修复…" });
            // Progress is reported only after a 5 percent step or near completion, to limit event
            // traffic. The marker starts again from zero for each batch.
            _lastReported = 0;
            // Example: with the last report at 0, p = 0.03 is skipped and p = 0.06 is reported.
            // The next report needs p above 0.11, and p >= 0.99 is always reported.
            if (!await DownloadService.DownloadBatch(jobs, "修复", (p, file) => { if (p - _lastReported > 0.05 || p >= 0.99) { _lastReported = p; OnEvent?.Invoke(new LaunchEvent { Type = "info", Text = $"修复中 {p:P0} — {file}" }); } }, Core.Settings.UseMirror, ct, 6))
            { OnEvent?.Invoke(new LaunchEvent { Type = "error", Text = "游戏文件自动修复失败（网络原因），请稍后重试或到下载页重装。" }); return false; }
            // Each repaired file is verified again; a missing file, or a SHA1 mismatch when one is
            // known, aborts the launch.
            foreach (var j in jobs) { if (!File.Exists(j.dest) || !string.IsNullOrEmpty(j.sha1) && !await FileVerifyCache.VerifyAsync(j.dest, j.sha1, ct)) { OnEvent?.Invoke(new LaunchEvent { Type = "error", Text = "修复后仍有文件校验失败: " + Path.GetFileName(j.dest) }); return false; } }
        }

        // 资源文件（assets/objects）：逐个校验，缺失/损坏则自动修复
        var assetJobs = await CollectAssetJobsAsync(gameRoot, merged, ct);
        // Runs after the index repair because CollectAssetJobsAsync reads the index file from
        // disk.
        if (assetJobs.Count > 0)
        {
            OnEvent?.Invoke(new LaunchEvent { Type = "info", Text = $"检测到 {assetJobs.Count} 个资源文件缺失/损坏，自动修复中…" });
            _lastReported = 0;
            // Asset objects are downloaded in their own batch with a concurrency of 8.
            if (!await DownloadService.DownloadBatch(assetJobs, "修复资源", (p, file) => { if (p - _lastReported > 0.05 || p >= 0.99) { _lastReported = p; OnEvent?.Invoke(new LaunchEvent { Type = "info", Text = $"修复资源 {p:P0} · {file}" }); } }, Core.Settings.UseMirror, ct, 8))
            { OnEvent?.Invoke(new LaunchEvent { Type = "error", Text = "资源文件修复失败（网络原因），请稍后重试或在下载页重装。" }); return false; }
            foreach (var j in assetJobs)
                if (!File.Exists(j.dest) || (!string.IsNullOrEmpty(j.sha1) && !await FileVerifyCache.VerifyAsync(j.dest, j.sha1, ct)))
                { OnEvent?.Invoke(new LaunchEvent { Type = "error", Text = "资源文件校验失败：" + Path.GetFileName(j.dest) }); return false; }
        }

        // The verification cache is persisted only when every check has passed.
        FileVerifyCache.Save();
        OnEvent?.Invoke(new LaunchEvent { Type = "info", Text = "游戏文件完整性校验通过" });
        return true;
    }

    /// <summary>读取资源索引里的每个文件（assets/objects/[hash前 2 位]/[hash]），
    /// 缺失或 SHA1 不符的放入下载/修复队列。</summary>
    private async Task<List<(string url, string dest, string? sha1)>> CollectAssetJobsAsync(string gameRoot, VersionInfo merged, CancellationToken ct)
    {
        // Returns an empty list when the index is missing or unreadable. If an exception occurs
        // mid-scan, it returns the jobs gathered up to that point.
        var list = new List<(string url, string dest, string? sha1)>();
        try
        {
            var indexId = merged.AssetIndex?.Id ?? merged.Assets ?? "legacy";
            var indexPath = Path.Combine(gameRoot, "assets", "indexes", indexId + ".json");
            // With no index on disk there is nothing to check.
            if (!File.Exists(indexPath)) return list;
            var idx = JsonSerializer.Deserialize<AssetIndexContent>(File.ReadAllText(indexPath));
            if (idx?.Objects == null) return list;
            var gate = new SemaphoreSlim(Core.Settings.FastLaunch ? 8 : 1);
            var tasks = new List<Task>();
            // The object's key is ignored; its hash serves as the file name, the download path and
            // the expected SHA1.
            foreach (var (_, obj) in idx.Objects)
            {
                var hash = obj.Hash ?? "";
                // A hash shorter than 2 characters cannot form the directory prefix, so it is
                // skipped.
                if (hash.Length < 2) continue;
                var size = obj.Size;
                tasks.Add(Task.Run(async () =>
                {
                    await gate.WaitAsync(ct);
                    try
                    {
                        // The layout is objects/<first two hash chars>/<hash>; for example, a hash
                        // starting "ab" goes under objects/ab.
                        var path = Path.Combine(gameRoot, "assets", "objects", hash[..2], hash);
                        if (File.Exists(path) && await FileVerifyCache.VerifyAsync(path, hash, ct)) return;
                        // The download URL uses the same two-character prefix as the local path.
                        var url = "https://resources.download.minecraft.net/" + hash[..2] + "/" + hash;
                        DownloadService.HintSize(url, size);
                        lock (list) list.Add((url, path, hash));
                    }
                    finally { gate.Release(); }
                }, ct));
            }
            await Task.WhenAll(tasks);
            // The gate is disposed only when all tasks finish without throwing.
            gate.Dispose();
        }
        catch { }
        return list;
    }

    // —— 公共工具 ——
    private string FindLibPath(string root, LibraryInfo lib, string? classifier = null)
    {
        // A classifier selects its entry in Classifiers; otherwise the main artifact is used.
        var dl = classifier == null ? lib.Downloads?.Artifact : lib.Downloads?.Classifiers?.GetValueOrDefault(classifier);
        string relPath;
        // An explicit path in the download entry is preferred over anything derived.
        if (dl != null && !string.IsNullOrEmpty(dl.Path)) relPath = dl.Path;
        else if (dl?.Url != null && !string.IsNullOrEmpty(dl.Url))
        {
            // The relative path comes from the text after "libraries/", or else from "org/"
            // onward, or else from the URL path without its leading slash. Both checks need the
            // match to lie past index 0.
            var idx = dl.Url.IndexOf("libraries/", StringComparison.OrdinalIgnoreCase);
            var orgIdx = dl.Url.IndexOf("org/", StringComparison.Ordinal);
            if (idx > 0) relPath = dl.Url.Substring(idx + "libraries/".Length);
            else if (orgIdx > 0) relPath = dl.Url.Substring(orgIdx);
            else relPath = new Uri(dl.Url).AbsolutePath.Substring(1);
        }
        else
        {
            // The Maven-style fallback builds the path from the name. Example:
            // "org.lwjgl:lwjgl:3.3.1" with classifier natives-windows gives
            // org/lwjgl/lwjgl/3.3.1/lwjgl-3.3.1-natives-windows.jar; any fourth part is ignored.
            var parts = lib.Name.Split(':');
            // A name with fewer than three parts yields "", which callers treat as no path.
            if (parts.Length < 3) return "";
            var cls = string.IsNullOrEmpty(classifier) ? "" : "-" + classifier;
            relPath = $"{parts[0].Replace('.', '/')}/{parts[1]}/{parts[2]}/{parts[1]}-{parts[2]}{cls}.jar";
        }
        // Converts the forward slashes to the OS separator under root/libraries.
        return Path.Combine(root, "libraries", relPath.Replace('/', Path.DirectorySeparatorChar));
    }

    /// <summary>把 options.txt 的语言强制设为简体中文（合规：不换包、不改 jar）。</summary>
    private static void EnsureChineseLanguage(string gameDir, Action<LaunchEvent>? onEvent)
    {
        try
        {
            var optPath = Path.Combine(gameDir, "options.txt");
            // CRLF is normalized to LF, so the file is rewritten with LF line endings.
            var lines = File.Exists(optPath) ? File.ReadAllText(optPath).Replace("\r\n", "\n").Split('\n').ToList() : new List<string>();
            // Drops the empty item left by the trailing newline, so rewriting does not add blank
            // lines.
            if (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
            bool set = false;
            for (int i = 0; i < lines.Count; i++)
            {
                // Only the first lang: line is replaced; any later duplicates stay as they are.
                if (lines[i].StartsWith("lang:", StringComparison.Ordinal)) { lines[i] = "lang:zh_cn"; set = true; break; }
            }
            if (!set) lines.Add("lang:zh_cn");
            File.WriteAllText(optPath, string.Join("\n", lines) + "\n");
            onEvent?.Invoke(new LaunchEvent { Type = "info", Text = "已将游戏语言设为简体中文" });
        }
        catch (Exception ex) { onEvent?.Invoke(new LaunchEvent { Type = "info", Text = "设置中文语言失败（不影响启动）：" + ex.Message }); }
    }

    private static void EnsureAuthArguments(List<string> args, Account main)
    {
        // Computes the same uuid, token, user type and client id values as Substitute.
        var uuid = OfflineAccountHelper.NormalizeUuid(main.Uuid);
        // An empty access token becomes "0".
        var token = string.IsNullOrEmpty(main.AccessToken) ? "0" : main.AccessToken;
        var userType = main.Type == "msa" ? "msa" : "legacy";
        var clientId = !string.IsNullOrEmpty(main.ClientId) ? main.ClientId : (main.Type == "msa" ? "00000000402b5328" : "");

        // Each call replaces the flag's existing value or appends the flag and its value.
        SetArg(args, "--username", main.Name);
        SetArg(args, "--uuid", uuid);
        SetArg(args, "--accessToken", token);
        SetArg(args, "--userType", userType);
        SetArg(args, "--userProperties", "{}");
        SetArg(args, "--clientId", clientId);
        SetArg(args, "--xuid", main.Xuid ?? "");
    }

    /// <summary>
    /// Finds the first case-insensitive match of the flag. If the next item does not start with
    /// "--", it is replaced; otherwise the value is inserted after the flag. Example: ["--uuid",
    /// "--accessToken", "x"] with --uuid inserts the new value at index 1. A missing flag is
    /// appended together with its value.
    /// </summary>
    private static void SetArg(List<string> args, string flag, string value)
    {
        for (int i = 0; i < args.Count; i++)
        {
            if (string.Equals(args[i], flag, StringComparison.OrdinalIgnoreCase))
            {
                // A real value that starts with "--" would be treated as missing, and the new
                // value is inserted before it.
                if (i + 1 < args.Count && !args[i + 1].StartsWith("--", StringComparison.Ordinal)) args[i + 1] = value;
                else args.Insert(i + 1, value);
                return;
            }
        }
        args.Add(flag);
        args.Add(value);
    }

    /// <summary>
    /// The map is rebuilt on every call, once per argument, from the account and settings.
    /// </summary>
    private string Substitute(string raw, Account main, VersionInfo merged, string nativesDir, string gameDir, LauncherSettings settings, string cpArg)
    {
        var uuid = OfflineAccountHelper.NormalizeUuid(main.Uuid);
        var token = string.IsNullOrEmpty(main.AccessToken) ? "0" : main.AccessToken;
        var userType = main.Type == "msa" ? "msa" : "legacy";
        var clientId = !string.IsNullOrEmpty(main.ClientId) ? main.ClientId : (main.Type == "msa" ? "00000000402b5328" : "");
        var map = new Dictionary<string, string>
        {
            ["auth_player_name"] = main.Name, ["version_name"] = merged.Id, ["game_directory"] = gameDir,
            ["assets_root"] = Path.Combine(settings.GamePath, "assets"), ["game_assets"] = LegacyAssetsPath(settings, merged),
            ["assets_index_name"] = merged.AssetIndex?.Id ?? merged.Assets ?? "legacy",
            ["auth_uuid"] = uuid, ["auth_access_token"] = token, ["auth_session"] = "token:" + token + ":" + uuid,
            ["auth_xuid"] = main.Xuid ?? "", ["clientid"] = clientId,
            ["user_type"] = userType, ["version_type"] = string.IsNullOrEmpty(settings.LauncherName) ? "Nova Launcher" : settings.LauncherName,
            ["user_properties"] = "{}", ["natives_directory"] = nativesDir,
            ["launcher_name"] = string.IsNullOrEmpty(settings.LauncherName) ? "Nova Launcher" : settings.LauncherName,
            ["launcher_version"] = AppInfo.Version, ["classpath"] = cpArg,
            ["classpath_separator"] = Path.PathSeparator.ToString(),
            ["library_directory"] = Path.Combine(settings.GamePath, "libraries"),
        };
        // Setting a width fills the resolution placeholders, and height falls back to "480" when
        // it is not positive. The has_custom_resolution feature, however, needs both values above
        // 0.
        if (settings.GameWidth > 0) { map["resolution_width"] = settings.GameWidth.ToString(); map["resolution_height"] = settings.GameHeight > 0 ? settings.GameHeight.ToString() : "480"; }
        // A plain text replace is done per key; any placeholder not in the map stays in the
        // argument literally.
        var s = raw; foreach (var (k, v) in map) s = s.Replace("${" + k + "}", v); return s;
    }

    private string LegacyAssetsPath(LauncherSettings settings, VersionInfo merged)
    {
        var indexId = merged.AssetIndex?.Id ?? merged.Assets ?? "";
        // The "legacy" and "pre-1.6" index ids use assets/virtual/legacy; every other id uses the
        // assets root.
        return indexId == "legacy" || indexId == "pre-1.6" ? Path.Combine(settings.GamePath, "assets", "virtual", "legacy") : Path.Combine(settings.GamePath, "assets");
    }

    /// <summary>
    /// Double quotes toggle quoting and are dropped, with no escape handling. Example: -Dfoo="a b"
    /// -Xmx2G gives [-Dfoo=a b, -Xmx2G], and an empty "" produces no argument.
    /// </summary>
    private static List<string> SplitArgs(string raw)
    {
        var list = new List<string>(); var cur = new StringBuilder(); bool quoted = false;
        foreach (var c in raw)
        {
            if (c == '"') { quoted = !quoted; continue; }
            if (char.IsWhiteSpace(c) && !quoted) { if (cur.Length > 0) { list.Add(cur.ToString()); cur.Clear(); } }
            else cur.Append(c);
        }
        // Flushes the final token when the input does not end in whitespace.
        if (cur.Length > 0) list.Add(cur.ToString());
        return list;
    }
}
