/*
 * Maps game log lines to readable crash causes and fix advice through two regex tables. Analyze
 * returns a single CrashHint. It looks at the last 4000 lines and tries the Patterns table only on
 * lines that pass the LooksError keyword filter. It keeps the result from the latest matching
 * line, or falls back to the latest error-looking line when nothing matches. AnalyzeLog tests
 * every non-blank line in the same window against every LogRules entry, gathering up to three
 * distinct evidence lines per rule, and returns one LogIssue for each rule that matched. Both
 * share Trim for shortening evidence, Reg for extracting a captured group and JavaForClassVersion
 * for naming Java versions.
 */
using System.Text.RegularExpressions;

namespace NovaLauncher.Services;

/// <summary>从游戏输出/崩溃报告里识别常见崩溃原因，并给出小白式处理建议。</summary>
public static class CrashAnalyzer
{
    /// <summary>
    /// Entry order matters, because for a given line the first matching entry wins. A line such as
    /// "UnsupportedClassVersionError: ... class file version 65.0" is reported by the
    /// class-file-version entry (Java 21), not by the later UnsupportedClassVersionError entry.
    /// Entries built without IgnoreCase match only the exact casing shown.
    /// </summary>
    private static readonly (Regex rx, Func<string, CrashHint> build)[] Patterns =
    {
        (new Regex(@"ModResolutionException|Mod resolution error|Malformed mod listing|missing .*mod", RegexOptions.IgnoreCase | RegexOptions.Compiled),
         l => new CrashHint("模组依赖问题", Trim(l), "缺失/不兼容模组依赖：按日志提示补充或升级对应模组", true)),
        (new Regex(@"MixinApplyError|MixinTransformerError|org\.spongepowered\.mixin\..*(error|exception)", RegexOptions.IgnoreCase | RegexOptions.Compiled),
         l => new CrashHint("Mixin 注入失败（模组冲突）", Trim(l), "通常是模组版本与游戏/其他模组冲突，卸载最近新加的模组后重试", true)),
        (new Regex(@"ModParsingException|Failed to parse mod|Unable to load mod", RegexOptions.IgnoreCase | RegexOptions.Compiled),
         l => new CrashHint("无法解析模组", Trim(l), "模组文件损坏或与当前加载器不兼容；把出问题的 jar 改名 .disabled 后重试", true)),
        (new Regex(@"Duplicate mods found in the mod list|DuplicateModsFoundException", RegexOptions.IgnoreCase | RegexOptions.Compiled),
         l => new CrashHint("检测到重复模组", Trim(l), "同一模组放了两份：模组目录里删掉旧版本那份", true)),
        (new Regex(@"fabric-?loader.*(Exception|Error)|net\.fabricmc\.loader\.\S+Exception", RegexOptions.IgnoreCase | RegexOptions.Compiled),
         l => new CrashHint("Fabric 加载器异常", Trim(l), "多与模组冲突有关：移除最近安装的模组，或重装 Loader", true)),
        (new Regex(@"class file version (\d+)", RegexOptions.Compiled),
         l => { var v = Reg(l, @"class file version (\d+)"); var jv = JavaForClassVersion(v);
            // Class file versions outside 52-69 fall through to the "higher" label rather than to a
            // version number. For example, 61 gives Java 17 and 54 gives Java 10.
            return new CrashHint("Java 版本不匹配", Trim(l), $"该内容需要 Java {jv}：启动器会自动下载对应版本（设置里可手动指定）", false); }),
        (new Regex(@"NoClassDefFoundError|ClassNotFoundException", RegexOptions.Compiled),
         l => new CrashHint("类缺失 / 文件损坏", Trim(l), $"常见于 jar 不完整：用实例详情里的「版本体检 + 一键修复」重下缺件;{Trim(l)}", false)),
        (new Regex(@"UnsatisfiedLinkError|cannot find dependent libraries", RegexOptions.IgnoreCase | RegexOptions.Compiled),
         l => new CrashHint("本地库加载失败", Trim(l), "natives 缺失或位数不匹配：重装该版本 / 确认用的是 64 位 Java", false)),
        (new Regex(@"Missing Libraries|cannot find library|Unable to load library", RegexOptions.IgnoreCase | RegexOptions.Compiled),
         l => new CrashHint("依赖库缺失", Trim(l), "用实例详情里的「版本体检 + 一键修复」批量补齐", false)),
        (new Regex(@"OutOfMemoryError", RegexOptions.Compiled),
         l => new CrashHint("内存不足", Trim(l), "设置里把 Java 内存调大（建议 4096MB+）；光影/大整合包需更多内存", false)),
        (new Regex(@"\bGLX?\b.*error|GLFW error|OpenGL|RenderingException|GetLastError", RegexOptions.IgnoreCase | RegexOptions.Compiled),
         l => new CrashHint("显卡驱动 / 渲染问题", Trim(l), "更新显卡驱动；若是开光影后出现，先关闭该光影包", false)),
        (new Regex(@"OpenAL|SoundEngine", RegexOptions.IgnoreCase | RegexOptions.Compiled),
         l => new CrashHint("音频设备问题", Trim(l), "音频引擎初始化失败（多与声卡/蓝牙设备有关），一般不影响游玩", false)),
        (new Regex(@"UnknownHostException|ConnectException|SocketTimeoutException", RegexOptions.Compiled),
         l => new CrashHint("网络连接问题", Trim(l), "无法连接服务器：检查网络/代理；单人模式不受影响时可直接无视", false)),
        (new Regex(@"AccessDeniedException|SecurityException", RegexOptions.Compiled),
         l => new CrashHint("权限被拒", Trim(l), "文件被占用或被杀毒拦截：关闭杀软实时防护后重试，或先完全退出游戏", false)),
        (new Regex(@"Cleaning up vfs|Invalid pack metadata|Attempted to load .* from jar", RegexOptions.IgnoreCase | RegexOptions.Compiled),
         l => new CrashHint("文件完整性问题", Trim(l), "文件可能被修改/损坏：重装版本或「版本体检 + 一键修复」", false)),
        (new Regex(@"Invalid maximum heap size|Could not reserve enough space|Too small maximum heap", RegexOptions.IgnoreCase | RegexOptions.Compiled),
         l => new CrashHint("内存参数不合法", Trim(l), "设置里的最大内存过大或不是 512 的倍数：调小到物理内存的 60% 以内再试", false)),
        (new Regex(@"UnsupportedClassVersionError", RegexOptions.IgnoreCase | RegexOptions.Compiled),
         l => new CrashHint("Java 版本过低", Trim(l), "当前 Java 版本低于游戏要求：在设置里换用 Java 17 / 21（启动器可自动下载）", false)),
        (new Regex(@"NoSuchMethodError|AbstractMethodError|IncompatibleClassChangeError", RegexOptions.IgnoreCase | RegexOptions.Compiled),
         l => new CrashHint("模组版本不匹配", Trim(l), "模组与游戏/加载器版本对不上：升级该模组或换回匹配的游戏版本", true)),
        (new Regex(@"VerifyError|ClassFormatError|ZipException|invalid LOC header", RegexOptions.IgnoreCase | RegexOptions.Compiled),
         l => new CrashHint("文件损坏", Trim(l), "jar 下载不完整或被改坏：删除对应文件后用「版本体检 + 一键修复」重下", false)),
        (new Regex(@"Failed to download|Couldn't download|Download timed out|ETIMEDOUT|SSLHandshakeException", RegexOptions.IgnoreCase | RegexOptions.Compiled),
         l => new CrashHint("资源下载失败", Trim(l), "网络或镜像不稳定：设置里切换下载源，或在网络空闲时重试", false)),
        (new Regex(@"Pixel format not accelerated|Failed to create window|WGL|nvoglv", RegexOptions.IgnoreCase | RegexOptions.Compiled),
         l => new CrashHint("显卡驱动异常", Trim(l), "更新显卡驱动；笔记本请确认游戏用的是独显而不是核显", false)),
        (new Regex(@"java\.lang\.StackOverflowError", RegexOptions.IgnoreCase | RegexOptions.Compiled),
         l => new CrashHint("栈溢出", Trim(l), "多为模组递归调用导致：移除最近添加的模组", true)),
        (new Regex(@"The game crashed whilst|Crash report saved|A fatal error has been detected", RegexOptions.IgnoreCase | RegexOptions.Compiled),
         l => new CrashHint("游戏崩溃", Trim(l), "查看上方日志中最后一条 Caused by；若装了模组，先移除最近新增的模组", false)),
    };

    /// <summary>截断+整理一条原始日志行：去掉首尾空白、过长时截断并加省略号。</summary>
    private static string Trim(string l)
    {
        // A null line becomes an empty string instead of throwing.
        var s = l?.Trim() ?? "";
        // A 250-character line keeps its first 180 characters plus the ellipsis, giving 181
        // characters in all.
        if (s.Length > 180) s = s[..180] + "…";
        return string.IsNullOrWhiteSpace(s) ? "" : s;
    }

    /// <summary>
    /// Returns the first capture group, or an empty string when the pattern does not match. Null
    /// input is searched as an empty string, so "class file version 61.0" yields "61" and a line
    /// without that phrase yields "".
    /// </summary>
    private static string Reg(string l, string rx)
        => Regex.Match(l ?? "", rx).Groups[1].Value;

    /// <summary>从已收集的游戏输出行里找最像崩溃原因的一条：含错误关键字的行逐条试 Patterns 匹配。</summary>
    public static CrashHint? Analyze(IEnumerable<string> allLines)
    {
        // Null input returns null, and empty input also ends with null because no line can match
        // or serve as a fallback.
        if (allLines == null) return null;
        // Reuses the sequence when it already supports indexing; otherwise it is enumerated once
        // into a list, so it can be walked forward and then backward.
        var lines = allLines as IReadOnlyList<string> ?? allLines.ToList();
        // With 10000 lines the scan starts at index 6000; with fewer than 4000 lines it starts at
        // 0.
        var start = Math.Max(0, lines.Count - 4000);
        CrashHint? hit = null;
        // hit is overwritten by every later matching line, so the result reflects the most recent
        // recognisable error in the window rather than the first one.
        for (int i = start; i < lines.Count; i++)
        {
            var l = lines[i];
            // Patterns are tried only on lines that pass the LooksError keyword check, so an entry
            // cannot fire on a line containing none of those keywords.
            if (string.IsNullOrEmpty(l) || !LooksError(l)) continue;
            foreach (var (rx, build) in Patterns)
            {
                // The break ends the pattern search for this line only, and the outer loop still
                // moves on to later lines. If a regex or builder throws, the exception is
                // swallowed and the next pattern is tried, leaving any earlier hit in place.
                try { if (!rx.IsMatch(l)) continue; hit = build(l); break; } catch { continue; }
            }
        }
        if (hit == null)
        {
            // 兜底：取最后一条像样的报错行
            string? last = null;
            // Walks backward so the newest error-looking line is chosen, staying within the same
            // 4000-line window as the main scan.
            for (int i = lines.Count - 1; i >= start; i--)
            {
                if (!string.IsNullOrEmpty(lines[i]) && LooksError(lines[i])) { last = lines[i]; break; }
            }
            // The fallback hint carries the trimmed last error line as its evidence text.
            if (last != null) hit = new CrashHint("游戏异常退出", Trim(last), "日志里出现了错误但没有匹配到已知原因：把控制台日志导出反馈，或先移除最近新增的模组/光影", false);
        }
        return hit;
    }

    /// <summary>
    /// A substring pre-check used by Analyze's main loop and by the fallback paths of both
    /// analyzers. Most keywords ignore case, but "Caused by" and "Mixin" are matched
    /// case-sensitively.
    /// </summary>
    private static bool LooksError(string line)
        => line.Contains("Error", StringComparison.OrdinalIgnoreCase) || line.Contains("Exception", StringComparison.OrdinalIgnoreCase)
           || line.Contains("FATAL", StringComparison.OrdinalIgnoreCase) || line.Contains("Caused by", StringComparison.Ordinal)
           || line.Contains("crash", StringComparison.OrdinalIgnoreCase) || line.Contains("Failed to", StringComparison.OrdinalIgnoreCase)
           || line.Contains("Could not", StringComparison.OrdinalIgnoreCase) || line.Contains("heap", StringComparison.OrdinalIgnoreCase)
           || line.Contains("Mixin", StringComparison.Ordinal) || line.Contains("Duplicate mod", StringComparison.OrdinalIgnoreCase)
           || line.Contains("UnsupportedClassVersion", StringComparison.OrdinalIgnoreCase)
           || line.Contains("Pixel format", StringComparison.OrdinalIgnoreCase) || line.Contains("ModResolution", StringComparison.OrdinalIgnoreCase)
           || line.Contains("ModParsing", StringComparison.OrdinalIgnoreCase);

    // ---------- LogAnalyzer：规则表 → 逐行按规则表采证 ----------

    /// <summary>日志分析规则项：正则 + 严重程级 + 标题 + 建议生成器 + 是否模组相关。</summary>
    private sealed record LogRule(Regex Rx, IssueSeverity Severity, string Title, Func<string, int, string> Suggest, bool ModRelated = false);

    /// <summary>Java class file version（52..69）→ 对应 Java 主版本号。</summary>
    private static string JavaForClassVersion(string v) => v switch
    {
        "52" => "8", "53" => "9", "54" => "10", "55" => "11", "56" => "12",
        "57" => "13", "58" => "14", "59" => "15", "60" => "16", "61" => "17",
        "62" => "18", "63" => "19", "64" => "20", "65" => "21", "66" => "22",
        "67" => "23", "68" => "24", "69" => "25", _ => "更高版本"
    };

    /// <summary>根据当前内存推荐下一档（高于当前的下一个 1024 倍数，至少 4096）。</summary>
    private static string MemoryTip(int current)
    {
        // At 8192MB or more no larger figure is proposed and the advice switches to lowering the
        // load. For example, 7168 still gets a number: (7+1)*1024 = 8192.
        if (current >= 8 * 1024) return $"当前已分配 {current}MB：关闭光影或降低渲染距离，并确认用的是 64 位 Java 而不是 32 位";
        // Takes the next multiple of 1024 above the current amount, with a floor of 4096. For
        // example, 5000 gives (5000/1024+1)*1024 = 5120, 4096 gives 5120, 3000 gives 3072 and is
        // raised to 4096, and zero or a negative value gives 4096.
        var n = current <= 0 ? 4096 : Math.Max(4096, (current / 1024 + 1) * 1024);
        // When current is zero or negative, the message leaves out the current amount.
        return current > 0 ? $"调大最大内存到 {n}MB（当前 {current}MB，设置 → 内存），光影/大型整合包建议 4096MB 以上" : $"调大最大内存到 {n}MB（设置 → 内存），光影/大型整合包建议 4096MB 以上";
    }

    /// <summary>
    /// Unlike Patterns, order here does not pick a single winner, because each rule is tested on
    /// its own and one line can be evidence for several rules. A "Caused by:
    /// java.lang.OutOfMemoryError" line feeds both the memory rule and the Caused by rule. Table
    /// order fixes the order of issues before the severity sort.
    /// </summary>
    private static readonly LogRule[] LogRules =
    {
        new(new Regex(@"class file version (\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled), IssueSeverity.Fatal, "Java 版本不匹配",
            (l, _) => $"该内容需要 Java {JavaForClassVersion(Reg(l, @"class file version (\d+)"))}：到「设置 → Java 管理」换成对应版本，或让启动器自动下载"),
        new(new Regex(@"UnsupportedClassVersionError", RegexOptions.IgnoreCase | RegexOptions.Compiled), IssueSeverity.Fatal, "Java 版本过低",
            (l, _) => "把 Java 换成 17 或 21（设置 → Java 管理）；模组要求更高时按日志提示升级 Java"),
        new(new Regex(@"OutOfMemoryError|Java heap space|GC overhead limit exceeded", RegexOptions.IgnoreCase | RegexOptions.Compiled), IssueSeverity.Fatal, "内存不足",
            (l, mem) => MemoryTip(mem)),
        new(new Regex(@"Invalid maximum heap size|Invalid initial heap size|Could not reserve enough space|Too small maximum heap", RegexOptions.IgnoreCase | RegexOptions.Compiled), IssueSeverity.Fatal, "内存参数不合法",
            (l, mem) => $"把最大内存调到物理内存的 60% 以内、且为 512 的倍数{(mem > 0 ? $"（当前 {mem}MB）" : "")}，再重启游戏"),
        new(new Regex(@"Duplicate mods found in the mod list|DuplicateModsFoundException|Duplicate mod", RegexOptions.IgnoreCase | RegexOptions.Compiled), IssueSeverity.Fatal, "模组重复",
            (l, _) => "同一模组放了多份：按证据里的模组名在模组目录只留一个版本，删掉重复的 jar", true),
        new(new Regex(@"MixinApplyError|MixinTransformerError|Mixin apply failed|Mixin.*(apply|transform).*failed", RegexOptions.IgnoreCase | RegexOptions.Compiled), IssueSeverity.Fatal, "Mixin 注入失败（模组冲突）",
            (l, _) => "模组注入冲突：禁用证据里 .mixins.json 前那个模组，或换成与游戏/加载器匹配的版本", true),
        new(new Regex(@"ModResolutionException|Mod resolution error|Missing or unsupported mandatory dependencies|requires .* which is missing|missing .*mod", RegexOptions.IgnoreCase | RegexOptions.Compiled), IssueSeverity.Fatal, "模组依赖缺失",
            (l, _) => "按日志里的 Mod ID 补装依赖；Fabric 先装 Fabric API，Forge 让它自动下载依赖", true),
        new(new Regex(@"ModParsingException|Failed to parse mod|Unable to load mod|Malformed mod", RegexOptions.IgnoreCase | RegexOptions.Compiled), IssueSeverity.Fatal, "模组无法解析",
            (l, _) => "模组文件损坏或加载器不兼容：把报错的 jar 改名 .disabled 后重试", true),
        new(new Regex(@"(FMLLoader|ModLauncher|net\.minecraftforge\.fml).*(failed|error|exception|crash)|Forge.*(failed|error|exception)|Failed to (load|launch) Forge", RegexOptions.IgnoreCase | RegexOptions.Compiled), IssueSeverity.Fatal, "Forge 加载失败",
            (l, _) => "重装与游戏版本一致的 Forge，并删除 mods 里不兼容的模组", true),
        new(new Regex(@"net\.fabricmc\.loader\.\S*(Exception|Error)|fabric-?loader.*(failed|error|exception)|FabricLoader.*(failed|error)|Failed to (load|launch) Fabric", RegexOptions.IgnoreCase | RegexOptions.Compiled), IssueSeverity.Fatal, "Fabric 加载失败",
            (l, _) => "重装 Fabric Loader，确认 fabric-api 与游戏版本一致", true),
        new(new Regex(@"NoClassDefFoundError|ClassNotFoundException", RegexOptions.IgnoreCase | RegexOptions.Compiled), IssueSeverity.Fatal, "缺少依赖 / 类缺失",
            (l, _) => { var cls = Reg(l, @"(?:NoClassDefFoundError|ClassNotFoundException):\s*([^\s:]+)"); return cls.Length > 0 ? $"缺少类 {cls}：补装提供它的依赖模组，或用「版本体检 + 一键修复」重下缺件" : "补装缺失的依赖模组，或用「版本体检 + 一键修复」重下缺件"; }),
        new(new Regex(@"UnsatisfiedLinkError|cannot find dependent libraries|Native library.*not found", RegexOptions.IgnoreCase | RegexOptions.Compiled), IssueSeverity.Fatal, "本地库加载失败",
            (l, _) => "确认使用 64 位 Java，并重装该版本补全 natives"),
        new(new Regex(@"GLFW error|OpenGL error|RenderingException|Pixel format not accelerated|Failed to create window|WGL_|nvoglv|GLX.*error|GL_INVALID", RegexOptions.IgnoreCase | RegexOptions.Compiled), IssueSeverity.Warning, "显卡驱动 / OpenGL 问题",
            (l, _) => "更新显卡驱动；笔记本确认游戏用独显；开光影崩溃时先关闭光影"),
        new(new Regex(@"Address already in use|BindException|Failed to bind|bind\(\) failed|port .*(in use|already in use)", RegexOptions.IgnoreCase | RegexOptions.Compiled), IssueSeverity.Warning, "端口被占用",
            (l, _) => "关掉占用该端口的程序，或在服务端配置里换 server-port"),
        new(new Regex(@"zip END header not found|invalid LOC header|ZipException|Corrupted zip|invalid stored block lengths|CRC32? mismatch|Bad compressed data|Archive is corrupt", RegexOptions.IgnoreCase | RegexOptions.Compiled), IssueSeverity.Fatal, "文件损坏",
            (l, _) => "删除报错的 jar/压缩包后，用「版本体检 + 一键修复」重下"),
        new(new Regex(@"AccessDeniedException|SecurityException|Access is denied|Permission denied|拒绝访问|权限不足", RegexOptions.IgnoreCase | RegexOptions.Compiled), IssueSeverity.Warning, "权限不足",
            (l, _) => "用管理员身份运行启动器，或把 .minecraft 移出系统保护目录并关闭杀软拦截"),
        new(new Regex(@"A fatal error has been detected|hs_err_pid|The game crashed whilst|Minecraft has crashed|Crash report saved", RegexOptions.IgnoreCase | RegexOptions.Compiled), IssueSeverity.Fatal, "游戏崩溃",
            (l, _) => "查看日志最后一条 Caused by；装了模组/光影时先移除最近新增的再试"),
        new(new Regex(@"NoSuchMethodError|AbstractMethodError|IncompatibleClassChangeError", RegexOptions.IgnoreCase | RegexOptions.Compiled), IssueSeverity.Warning, "模组版本不匹配",
            (l, _) => "升级该模组，或换回与游戏/加载器匹配的版本", true),
        new(new Regex(@"StackOverflowError", RegexOptions.IgnoreCase | RegexOptions.Compiled), IssueSeverity.Warning, "栈溢出",
            (l, _) => "栈溢出多由模组递归调用导致：移除最近新增的模组", true),
        new(new Regex(@"Missing Libraries|Missing library|cannot find library|Unable to load library", RegexOptions.IgnoreCase | RegexOptions.Compiled), IssueSeverity.Fatal, "依赖库缺失",
            (l, _) => "用「版本体检 + 一键修复」批量补齐缺失依赖库"),
        new(new Regex(@"Could not find or load main class|Failed to start game|Game launch failed", RegexOptions.IgnoreCase | RegexOptions.Compiled), IssueSeverity.Fatal, "启动主类失败",
            (l, _) => "重装该版本/加载器，确认版本 JSON 与客户端 jar 完整"),
        new(new Regex(@"Caused by: .*(Exception|Error)", RegexOptions.IgnoreCase | RegexOptions.Compiled), IssueSeverity.Info, "崩溃堆栈关键行",
            (l, _) => "看这条 Caused by 后面的类名，通常就是真正的报错源头"),
    };

    /// <summary>主动健康检查：逐行按规则表采证（命中行去首尾空白/截断），返回按严重度排序的问题列表。currentMaxMemory 仅用于内存相关规则的建议。</summary>
    public static List<LogIssue> AnalyzeLog(IReadOnlyList<string> lines, int currentMaxMemory = 0)
    {
        var issues = new List<LogIssue>();
        // Null or empty input returns an empty list, without the "no obvious problems" entry that
        // a non-empty log with no matches receives.
        if (lines == null || lines.Count == 0) return issues;
        var start = Math.Max(0, lines.Count - 4000);
        // One evidence slot per rule, indexed in parallel with LogRules; a slot stays null until
        // its rule first matches.
        var evidence = new List<string>[LogRules.Length];
        for (int i = start; i < lines.Count; i++)
        {
            var l = lines[i];
            if (string.IsNullOrWhiteSpace(l)) continue;
            for (int r = 0; r < LogRules.Length; r++)
            {
                // A rule that already holds three evidence lines is skipped. This caps its
                // evidence and avoids running its regex on the rest of the log.
                if (evidence[r] is { Count: >= 3 }) continue;
                // A regex that throws is treated as a non-match, so one failing rule does not stop
                // the others.
                bool ok; try { ok = LogRules[r].Rx.IsMatch(l); } catch { ok = false; }
                if (!ok) continue;
                var cleaned = Trim(l); if (cleaned.Length == 0) continue;
                evidence[r] ??= new List<string>();
                // Duplicates are compared after trimming. Lines that differ only in surrounding
                // whitespace, or that share the same first 180 characters, are kept once.
                if (!evidence[r].Contains(cleaned)) evidence[r].Add(cleaned);
            }
        }
        // Produces one issue per rule that gathered evidence, in table order.
        for (int r = 0; r < LogRules.Length; r++)
        {
            var ev = evidence[r];
            if (ev is not { Count: > 0 }) continue;
            var rule = LogRules[r];
            // The advice is built from the earliest evidence line, plus the memory setting for the
            // memory rules. If the builder throws, a generic retry hint is used instead.
            string sug; try { sug = rule.Suggest(ev[0], currentMaxMemory); } catch { sug = "按日志提示处理后重试"; }
            // All collected evidence lines for the rule, up to three, are passed along as an
            // array.
            issues.Add(new LogIssue(rule.Severity, rule.Title, ev.ToArray(), sug, rule.ModRelated));
        }
        // The placeholder entry is added only when no rule matched, so any non-empty log yields at
        // least one issue.
        if (issues.Count == 0)
        {
            string? lastErr = null;
            // Searches backward for the newest error-looking line in the window, without requiring
            // any rule to match it.
            for (int i = lines.Count - 1; i >= start; i--) if (LooksError(lines[i])) { lastErr = Trim(lines[i]); break; }
            issues.Add(lastErr != null
                ? new LogIssue(IssueSeverity.Info, "日志有报错但未匹配到已知原因", new[] { lastErr }, "把控制台日志导出反馈；若装了模组/光影，先移除最近新增的再试", false)
                : new LogIssue(IssueSeverity.Info, "未发现明显异常", Array.Empty<string>(), "日志中没有命中常见崩溃特征，可继续游玩；再次崩溃时点「开始分析」即可", false));
        }
        else issues.Sort((a, b) => a.Severity.CompareTo(b.Severity));
        // When rules matched, the list has been sorted in ascending order of IssueSeverity values.
        // List.Sort is not stable, so issues of equal severity may not keep their table order.
        return issues;
    }
}
