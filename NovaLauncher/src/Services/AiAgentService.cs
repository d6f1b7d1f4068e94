/*
 * Runs an AI-assisted repair conversation for a Minecraft launcher. RunAsync either answers in a
 * single request from locally gathered diagnostics, or loops so the model can ask for one tool per
 * turn as a JSON object until it replies in plain text. TryParseTool picks the tool call out of a
 * reply. ExecuteToolAsync resolves the target instance and dispatches to readers of mod, log,
 * crash, Java and network state, or to actions that rename or move mod files and apply tuning.
 * Tool output is trimmed with Cap and fed back as a user turn, so the tools report problems as
 * text, and actions that change files or settings first ask the caller's confirm callback when one
 * is given.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using NovaLauncher.Models;

namespace NovaLauncher.Services;

public static class AiAgentService
{
    /// <summary>
    /// Upper bound on tool rounds in RunAsync. The prompt text in BuildPrompt states the same limit
    /// separately, so changing one means changing the other.
    /// </summary>
    private const int MaxSteps = 5;

    /// <summary>
    /// Steps in the returned result lists the tool names called, in order, plus a closing marker.
    /// The caller's history is copied into convo, so the loop's additions and trimming leave the
    /// passed list untouched. The token is checked only at the start of each loop round, where it
    /// throws OperationCanceledException rather than returning a result.
    /// </summary>
    public static async Task<AgentRunResult> RunAsync(
        string question,
        string log,
        List<(string Role, string Content)> history,
        string? model,
        Func<string, string, bool>? confirm,
        Action<string>? onStep,
        CancellationToken ct = default)
    {
        var steps = new List<string>();
        var convo = new List<(string Role, string Content)>(history);
        var sys = BuildPrompt();
        var attachedLog = log;
        // When the question or an attached log qualifies (see BuildAutoContextAsync), the tool
        // loop is skipped entirely and the model is asked for a direct answer over the
        // pre-collected data.
        var autoContext = await BuildAutoContextAsync(question, attachedLog);
        if (autoContext.Length > 0)
        {
            onStep?.Invoke("本地诊断完成");
            var auto = await PlatformService.ChatAsync(
                "你是 Nova 启动器的 Minecraft 修复专家。以下数据由本地工具自动采集，真实可用。\n" +
                "请直接给出诊断结论和修复步骤，用中文，不要输出 JSON，不要调用工具。\n\n" +
                autoContext + "\n\n用户问题：" + question,
                attachedLog, convo, model);
            if (!auto.Ok)
            {
                return new AgentRunResult { Ok = false, Error = auto.Error ?? "AI 请求失败" };
            }
            var reply = auto.Reply ?? "";
            // The model may still answer with tool-call JSON despite the instruction. No tool loop
            // runs on this path, so the raw collected data, capped at 3000 characters, is shown
            // instead.
            if (TryParseTool(reply) is not null)
            {
                reply = "AI 没有返回结论。以下是本地工具采集到的诊断数据：\n\n" + Cap(autoContext, 3000);
            }
            steps.Add("本地诊断");
            steps.Add("最终答复");
            var diagnosed = new AgentRunResult { Ok = true, Reply = reply };
            diagnosed.Steps.AddRange(steps);
            return diagnosed;
        }
        var lastUser = question;
        // The attached log goes only with the first request. It is cleared after the first reply
        // and re-enters the history as part of the first user turn.
        string? lastLog = attachedLog;
        for (var i = 0; i < MaxSteps; ++i)
        {
            ct.ThrowIfCancellationRequested();
            var r = await PlatformService.ChatAsync(sys + "\n\n用户问题：" + lastUser, lastLog, convo, model);
            if (!r.Ok)
            {
                return new AgentRunResult { Ok = false, Error = r.Error ?? "AI 请求失败" };
            }
            var reply = r.Reply ?? "";
            lastLog = null;
            // A reply without a parseable tool object is taken as the final answer, which ends the
            // loop early.
            var call = TryParseTool(reply);
            if (call is null)
            {
                steps.Add("完成诊断");
                var finished = new AgentRunResult { Ok = true, Reply = reply };
                finished.Steps.AddRange(steps);
                return finished;
            }
            steps.Add(call.Tool);
            onStep?.Invoke($"调用工具 {call.Tool}…");
            // Results are capped at 8000 characters so that one large log or scan cannot crowd the
            // conversation.
            var result = await ExecuteToolAsync(call, confirm!, ct);
            result = Cap(result, 8000);
            // The first turn, with the question and the attached log, joins the history that the
            // later requests carry.
            if (i == 0) convo.Add(("user", "用户问题：" + question + (string.IsNullOrEmpty(attachedLog) ? "" : "\n\n日志：\n" + attachedLog)));
            convo.Add(("assistant", reply));
            // The tool result goes back as a user message, so the next request carries it in convo
            // alongside the model's tool call.
            convo.Add(("user", $"工具 {call.Tool} 返回：\n{result}\n\n请根据结果继续分析；需要更多信息再调用工具，完成后直接给最终答复。"));
            // From the third round (i = 2) on, the follow-up prompt tells the model to stop
            // calling tools, ahead of the hard limit of MaxSteps rounds.
            var hint = i >= 2
                ? "请立即根据已有结果给出最终答复，不要再调用任何工具。"
                : "继续分析";
            lastUser = hint;
            // Only the newest 16 entries are kept. Example: a 14-entry history plus the three
            // entries added in round 0 gives 17, so the oldest entry is removed.
            if (convo.Count > 16)
            {
                convo.RemoveRange(0, convo.Count - 16);
            }
        }
        // Reached only after MaxSteps tool calls. One last request, without the log, asks for a
        // plain answer; an empty or failed reply yields Ok = false with the steps so far.
        var final = await PlatformService.ChatAsync(
            sys + "\n\n用户问题：" + question + "\n\n请根据以上所有工具结果，直接用中文给出最终诊断和修复步骤。不要再输出 JSON，也不要再调用工具。",
            null, convo, model);
        if (final.Ok && !string.IsNullOrWhiteSpace(final.Reply))
        {
            steps.Add("最终答复");
            var answered = new AgentRunResult { Ok = true, Reply = final.Reply! };
            answered.Steps.AddRange(steps);
            return answered;
        }
        var failed = new AgentRunResult
        {
            Ok = false,
            Error = final.Error ?? "Agent 工具调用次数过多，请把日志贴出来或缩小问题范围。"
        };
        failed.Steps.AddRange(steps);
        return failed;
    }

    private static ToolCall? TryParseTool(string reply)
    {
        if (string.IsNullOrWhiteSpace(reply))
        {
            return null;
        }
        var start = reply.IndexOf('{');
        var end = reply.LastIndexOf('}');
        if (start < 0 || end <= start)
        {
            return null;
        }
        var raw = reply[start..(end + 1)];
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            if (!root.TryGetProperty("tool", out var toolProp) || toolProp.ValueKind != JsonValueKind.String)
            {
                return null;
            }
            var tool = toolProp.GetString() ?? "";
            if (tool.Length == 0)
            {
                return null;
            }
            // Args is cloned because the JsonDocument is disposed when the using scope ends.
            // Absent or non-object args become a default element with ValueKind Undefined, which
            // GetString and GetInt treat as empty.
            root.TryGetProperty("args", out var argsProp);
            return new ToolCall
            {
                Tool = tool,
                Args = argsProp.ValueKind == JsonValueKind.Object ? argsProp.Clone() : default
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Builds the system prompt from the current selection and settings. RunAsync calls it once per
    /// run, so the context reflects the state when the run starts. The tool names listed here must
    /// match the cases in ExecuteToolAsync.
    /// </summary>
    private static string BuildPrompt()
    {
        var inst = Core.SelectedInstance;
        var mods = Core.ModsDirFor(inst);
        var sb = new StringBuilder();
        sb.AppendLine("你是 Nova 启动器内置的 Minecraft 修复 Agent，可以调用工具读取实例、日志和模组，并在用户确认后禁用或隔离模组。");
        sb.AppendLine("规则：");
        sb.AppendLine("1. 需要数据时，只输出一个 JSON 对象，格式 {\"tool\":\"工具名\",\"args\":{...}}，不要输出其他内容。");
        sb.AppendLine("2. 每次只调用一个工具；拿到结果后再决定下一步或给出最终答复。");
        sb.AppendLine("3. 不要编造文件、日志或模组名；不确定就调用工具查。");
        sb.AppendLine("4. 禁用/隔离模组前必须说明原因，工具会自动弹窗让用户确认。");
        sb.AppendLine("5. 遇到崩溃、闪退、模组冲突或启动失败，优先调用 diagnose {} 一次性收集证据。");
        sb.AppendLine("6. 如果消息里已经附带“本地自动预扫描”或工具结果，不要重复调用 scan_mods/read_log/diagnose/list_crashes。");
        sb.AppendLine("7. 最多调用 5 次工具，之后必须直接给出最终答复。");
        sb.AppendLine("8. 最终答复用中文，给出明确步骤；不要输出 JSON。");
        sb.AppendLine();
        sb.AppendLine("可用工具：");
        sb.AppendLine("- diagnose {}：一次性收集模组、最新日志、崩溃报告和 Java/内存信息，优先使用。");
        sb.AppendLine("- scan_mods {}：扫描模组目录，列出重复、空文件、禁用项和 jar 元数据。");
        sb.AppendLine("- read_log {\"lines\":200}：读取最新 latest.log 尾部。");
        sb.AppendLine("- list_crashes {}：列出崩溃报告。");
        sb.AppendLine("- read_crash {\"file\":\"可选文件名\"}：读取最新或指定崩溃报告。");
        sb.AppendLine("- java_check {}：检查 Java 与内存。");
        sb.AppendLine("- network_check {}：测试 Mojang/Modrinth/CurseForge 镜像连通性，判断是否网络问题。");
        sb.AppendLine("- autotune {}：生成内存/Java/JVM 推荐，不直接应用。");
        sb.AppendLine("- apply_autotune {}：应用推荐，需用户确认。");
        sb.AppendLine("- disable_mod {\"file\":\"xxx.jar\"}：禁用指定模组。");
        sb.AppendLine("- enable_mod {\"file\":\"xxx.jar\"}：重新启用指定模组。");
        sb.AppendLine("- quarantine_mod {\"file\":\"xxx.jar\"}：把模组移到隔离目录。");
        sb.AppendLine("- open_mods {}：打开当前实例的模组目录。");
        sb.AppendLine();
            sb.AppendLine("当前上下文：");
            sb.AppendLine("实例：" + (inst is null ? "未选择" : inst.Id + " / " + inst.GameVersion + " / " + (string.IsNullOrEmpty(inst.LoaderName) ? "原版" : inst.LoaderName)));
        sb.AppendLine("游戏目录：" + GameDirFor(inst));
        sb.AppendLine("模组目录：" + mods);
        sb.AppendLine("运行中实例数：" + Core.RunningCount);
        sb.AppendLine("内存设置：" + Core.Settings.MinMemory + "-" + Core.Settings.MaxMemory + " MB");
        return sb.ToString();
    }

    /// <summary>
    /// Parsed tool request: the tool name and its args object, as produced by TryParseTool.
    /// </summary>
    private sealed class ToolCall
    {
        public string Tool { get; set; } = "";
        public JsonElement Args { get; set; }
    }

    /// <summary>
    /// An explicit instance id is matched case-insensitively. If it is absent or unmatched, the
    /// selected instance is used, then the last-used id from settings (exact match), and otherwise
    /// null.
    /// </summary>
    private static InstanceInfo? ResolveInstance(JsonElement args)
    {
        var id = GetString(args, "instance");
        if (!string.IsNullOrEmpty(id))
        {
            var inst = VersionResolver.ListInstances(Core.GamePath)
                .FirstOrDefault(i => i.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
            if (inst is not null)
            {
                return inst;
            }
        }
        var selected = Core.SelectedInstance;
        if (selected is not null)
        {
            return selected;
        }
        if (!string.IsNullOrEmpty(Core.Settings.LastInstanceId))
        {
            return VersionResolver.ListInstances(Core.GamePath)
                .FirstOrDefault(i => i.Id == Core.Settings.LastInstanceId);
        }
        return null;
    }

    /// <summary>
    /// Returns an empty string for missing, non-string or non-object input, so callers only need to
    /// test for empty.
    /// </summary>
    private static string GetString(JsonElement args, string name)
    {
        if (args.ValueKind != JsonValueKind.Object)
        {
            return "";
        }
        if (!args.TryGetProperty(name, out var prop) || prop.ValueKind != JsonValueKind.String)
        {
            return "";
        }
        return prop.GetString() ?? "";
    }

    /// <summary>
    /// Accepts JSON numbers that fit in an int, and numeric strings. Example: {"lines":"300"} gives
    /// 300, while 1.5 or "abc" gives the fallback.
    /// </summary>
    private static int GetInt(JsonElement args, string name, int fallback)
    {
        if (args.ValueKind != JsonValueKind.Object)
        {
            return fallback;
        }
        if (!args.TryGetProperty(name, out var prop))
        {
            return fallback;
        }
        if (prop.ValueKind == JsonValueKind.Number && prop.TryGetInt32(out var i))
        {
            return i;
        }
        if (prop.ValueKind == JsonValueKind.String && int.TryParse(prop.GetString(), out var parsed))
        {
            return parsed;
        }
        return fallback;
    }

    private static async Task<string> ExecuteToolAsync(ToolCall call, Func<string, string, bool>? confirm, CancellationToken ct)
    {
        var inst = ResolveInstance(call.Args);
        var instId = GetString(call.Args, "instance");
        // When an instance id was requested but ResolveInstance fell back to another instance, the
        // tool is refused rather than run against a different game directory.
        if (!string.IsNullOrEmpty(instId) && !string.Equals(inst?.Id, instId, StringComparison.OrdinalIgnoreCase))
        {
            return "找不到实例：" + instId;
        }
        var mods = Core.ModsDirFor(inst);
        switch (call.Tool)
        {
            case "diagnose":
                return await DiagnoseAsync(inst);
            case "scan_mods":
                return ScanMods(inst, mods);
            case "read_log":
                return ReadLog(inst, GetInt(call.Args, "lines", 200));
            case "list_crashes":
                return ListCrashes(inst);
            case "read_crash":
                return ReadCrash(inst, GetString(call.Args, "file"));
            case "java_check":
                return await JavaCheckAsync();
            case "network_check":
                return await NetworkCheckAsync();
            case "autotune":
                return await AutoTuneAsync(inst, apply: false, confirm);
            case "apply_autotune":
                return await AutoTuneAsync(inst, apply: true, confirm);
            case "disable_mod":
                return ToggleMod(mods, GetString(call.Args, "file"), disable: true, confirm);
            case "enable_mod":
                return ToggleMod(mods, GetString(call.Args, "file"), disable: false, confirm);
            case "quarantine_mod":
                return QuarantineMod(mods, GetString(call.Args, "file"), confirm);
            case "open_mods":
                if (!Directory.Exists(mods))
                {
                    return "模组目录不存在：" + mods;
                }
                OpenFolder(mods);
                return "已打开模组目录：" + mods;
            default:
                return "未知工具：" + call.Tool;
        }
    }

    /// <summary>
    /// Reports the mods folder as text: counts, zero-byte enabled jars, groups of enabled jars that
    /// share a normalized name, up to 60 enabled jars with metadata, and up to 20 disabled ones.
    /// Only the top directory is searched, so files moved into the quarantine subfolder are not
    /// counted.
    /// </summary>
    private static string ScanMods(InstanceInfo? inst, string dir)
    {
        if (!Directory.Exists(dir))
        {
            return "模组目录不存在：" + dir;
        }
        var jars = Directory.EnumerateFiles(dir, "*", SearchOption.TopDirectoryOnly)
            .Where(f => f.EndsWith(".jar", StringComparison.OrdinalIgnoreCase) ||
                        f.EndsWith(".jar.disabled", StringComparison.OrdinalIgnoreCase))
            .ToList();
        // A name ending in .jar.disabled does not end in .jar, so the enabled and disabled lists
        // never overlap.
        var enabled = jars.Where(f => f.EndsWith(".jar", StringComparison.OrdinalIgnoreCase)).ToList();
        var disabled = jars.Where(f => f.EndsWith(".jar.disabled", StringComparison.OrdinalIgnoreCase)).ToList();
        var empty = enabled.Where(f => new FileInfo(f).Length == 0).ToList();
        // Example: 'mymod-1.2.jar' and 'mymod (1).jar' both normalize to 'mymod' and are listed as
        // one duplicate group.
        var dups = enabled.GroupBy(f => NormalizeModName(Path.GetFileName(f)))
            .Where(g => g.Count() > 1).ToList();
        var sb = new StringBuilder();
        sb.AppendLine("实例：" + (inst?.Id ?? "全局"));
        sb.AppendLine("目录：" + dir);
        sb.AppendLine($"总数：{jars.Count}（启用 {enabled.Count}，禁用 {disabled.Count}）");
        if (empty.Count > 0)
        {
            sb.AppendLine("空文件（通常是下载失败）：");
            foreach (var f in empty)
            {
                sb.AppendLine("- " + Path.GetFileName(f));
            }
        }
        if (dups.Count > 0)
        {
            sb.AppendLine("重复候选：");
            foreach (var g in dups)
            {
                sb.AppendLine("- " + g.Key + " => " + string.Join(" | ", g.Select(Path.GetFileName)));
            }
        }
        sb.AppendLine("启用模组：");
        foreach (var f in enabled.Take(60))
        {
            // DescribeJar opens each listed jar, so the 60-entry limit also bounds the number of
            // zip reads per scan.
            var desc = DescribeJar(f);
            sb.AppendLine("- " + Path.GetFileName(f) + (desc.Length == 0 ? "" : "  [" + desc + "]"));
        }
        if (enabled.Count > 60)
        {
            sb.AppendLine($"- ……还有 {enabled.Count - 60} 个");
        }
        if (disabled.Count > 0)
        {
            sb.AppendLine("已禁用：");
            foreach (var f in disabled.Take(20))
            {
                sb.AppendLine("- " + Path.GetFileName(f));
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Strips, in order, a .disabled suffix, a .jar suffix, a trailing ' (n)' copy marker, a
    /// trailing dashed version and then a loader suffix, then lowercases the result. Example:
    /// 'MyMod-Fabric-1.2.3.jar' becomes 'MyMod-Fabric-1.2.3', then 'MyMod-Fabric', then 'MyMod',
    /// then 'mymod'.
    /// </summary>
    private static string NormalizeModName(string file)
    {
        var name = file;
        if (name.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase))
        {
            // 9 is the length of '.disabled'.
            name = name[..^9];
        }
        if (name.EndsWith(".jar", StringComparison.OrdinalIgnoreCase))
        {
            name = name[..^4];
        }
        name = Regex.Replace(name, @"\s*\(\d+\)$", "");
        name = Regex.Replace(name, @"-\d+(\.\d+)*$", "");
        name = Regex.Replace(name, @"[-_.](forge|fabric|neoforge|quilt)$", "", RegexOptions.IgnoreCase);
        return name.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Patterns for the first id and name strings in fabric.mod.json and for the first modId and
    /// displayName lines in a mods.toml. They match raw text rather than a parsed document.
    /// </summary>
    private static readonly Regex FabricId = new("\"id\"\\s*:\\s*\"([^\"]+)\"", RegexOptions.Compiled);
    private static readonly Regex FabricName = new("\"name\"\\s*:\\s*\"([^\"]+)\"", RegexOptions.Compiled);
    private static readonly Regex TomlModId = new(@"^\s*modId\s*=\s*""([^""]+)""", RegexOptions.Multiline | RegexOptions.Compiled);
    private static readonly Regex TomlDisplayName = new(@"^\s*displayName\s*=\s*""([^""]+)""", RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>
    /// Returns the id and display name joined by a space, leaving out whichever is empty. The
    /// Fabric manifest is checked first, then the NeoForge file, then the plain mods.toml. Any
    /// failure to open or read the archive yields an empty string, so a broken jar only loses its
    /// description.
    /// </summary>
    private static string DescribeJar(string path)
    {
        try
        {
            using var zip = ZipFile.OpenRead(path);
            var fabric = zip.GetEntry("fabric.mod.json");
            if (fabric is not null)
            {
                using var r = new StreamReader(fabric.Open());
                var text = r.ReadToEnd();
                var id = FabricId.Match(text).Groups[1].Value;
                var name = FabricName.Match(text).Groups[1].Value;
                return string.Join(" ", new[] { id, name }.Where(x => x.Length > 0));
            }
            var forge = zip.GetEntry("META-INF/neoforge.mods.toml") ?? zip.GetEntry("META-INF/mods.toml");
            if (forge is not null)
            {
                using var r = new StreamReader(forge.Open());
                var text = r.ReadToEnd();
                var id = TomlModId.Match(text).Groups[1].Value;
                var name = TomlDisplayName.Match(text).Groups[1].Value;
                return string.Join(" ", new[] { id, name }.Where(x => x.Length > 0));
            }
        }
        catch
        {
        }
        return "";
    }

    /// <summary>
    /// Isolated instances keep their logs and crash reports under their own folder; all others
    /// share the global game path.
    /// </summary>
    private static string GameDirFor(InstanceInfo? inst)
    {
        if (inst is null || !inst.Isolated)
        {
            return Core.GamePath;
        }
        return inst.Path;
    }

    private static string ReadLog(InstanceInfo? inst, int lines)
    {
        // Clamped to the range 20 to 800. For example, a request for 5 reads 20 lines and a
        // request for 2000 reads 800.
        lines = Math.Min(800, Math.Max(20, lines));
        var baseDir = GameDirFor(inst);
        var logDir = Path.Combine(baseDir, "logs");
        var path = Path.Combine(logDir, "latest.log");
        if (!File.Exists(path))
        {
            // Without latest.log, the most recently written *.log in the folder is used.
            path = Directory.Exists(logDir) ? Directory.GetFiles(logDir, "*.log")
                .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault() ?? "" : "";
        }
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            return "没有找到 latest.log（" + logDir + "）";
        }
        try
        {
            var all = File.ReadAllLines(path);
            // The whole file is read and then the tail taken; a file shorter than the requested
            // count is returned whole.
            var tail = all.Skip(Math.Max(0, all.Length - lines));
            return "日志：" + path + "\n" + string.Join("\n", tail);
        }
        catch (Exception ex)
        {
            return "读取日志失败：" + ex.Message;
        }
    }

    /// <summary>
    /// Lists up to 12 of the newest .txt reports by write time, each with its size in bytes and
    /// local modification time.
    /// </summary>
    private static string ListCrashes(InstanceInfo? inst)
    {
        var dir = Path.Combine(GameDirFor(inst), "crash-reports");
        if (!Directory.Exists(dir))
        {
            return "没有 crash-reports 目录（" + dir + "）";
        }
        var files = Directory.GetFiles(dir, "*.txt").OrderByDescending(File.GetLastWriteTimeUtc).Take(12).ToList();
        if (files.Count == 0)
        {
            return "没有崩溃报告";
        }
        return "崩溃报告：\n" + string.Join("\n", files.Select(f =>
            "- " + Path.GetFileName(f) + "  " + new FileInfo(f).Length + " B  " + File.GetLastWriteTime(f).ToString("yyyy-MM-dd HH:mm")));
    }

    private static string ReadCrash(InstanceInfo? inst, string? file)
    {
        var dir = Path.Combine(GameDirFor(inst), "crash-reports");
        if (!Directory.Exists(dir))
        {
            return "没有 crash-reports 目录（" + dir + "）";
        }
        string? path = null;
        if (!string.IsNullOrEmpty(file))
        {
            // Only the name part of the argument is kept, so the lookup stays inside
            // crash-reports. An unknown name falls back to the newest report.
            var safe = Path.GetFileName(file);
            path = Path.Combine(dir, safe);
            if (!File.Exists(path))
            {
                path = null;
            }
        }
        path ??= Directory.GetFiles(dir, "*.txt").OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
        if (path is null)
        {
            return "没有崩溃报告";
        }
        try
        {
            var lines = File.ReadAllLines(path);
            // Returns only the last 260 lines of the report.
            var tail = lines.Skip(Math.Max(0, lines.Length - 260));
            return "崩溃报告：" + path + "\n" + string.Join("\n", tail);
        }
        catch (Exception ex)
        {
            return "读取崩溃报告失败：" + ex.Message;
        }
    }

    /// <summary>
    /// Combines the mod scan, an 80-line log tail, the crash list and Java info. Each part has its
    /// own try block, so one failure is reported inline without losing the rest. The total is
    /// capped at 9000 characters.
    /// </summary>
    private static async Task<string> DiagnoseAsync(InstanceInfo? inst)
    {
        var sb = new StringBuilder();
        try
        {
            sb.AppendLine(ScanMods(inst, Core.ModsDirFor(inst)));
        }
        catch (Exception ex)
        {
            sb.AppendLine("扫描模组失败：" + ex.Message);
        }
        try
        {
            sb.AppendLine(ReadLog(inst, 80));
        }
        catch (Exception ex)
        {
            sb.AppendLine("读取日志失败：" + ex.Message);
        }
        try
        {
            sb.AppendLine(ListCrashes(inst));
        }
        catch (Exception ex)
        {
            sb.AppendLine("读取崩溃报告失败：" + ex.Message);
        }
        try
        {
            sb.AppendLine(await JavaCheckAsync());
        }
        catch (Exception ex)
        {
            sb.AppendLine("检查 Java 失败：" + ex.Message);
        }
        return Cap(sb.ToString(), 9000);
    }

    /// <summary>
    /// Decides whether RunAsync takes the one-shot path and, if so, collects its data. Requests
    /// containing disable, enable, quarantine or delete words return empty, so they go through the
    /// tool loop, where those actions ask for confirmation. Otherwise data is gathered only when
    /// the question holds a troubleshooting keyword or a log is attached.
    /// </summary>
    private static async Task<string> BuildAutoContextAsync(string question, string attachedLog)
    {
        var q = question ?? "";
        if (q.Length == 0 && string.IsNullOrWhiteSpace(attachedLog))
        {
            return "";
        }
        if (q.Contains("禁用", StringComparison.OrdinalIgnoreCase) ||
            q.Contains("启用", StringComparison.OrdinalIgnoreCase) ||
            q.Contains("隔离", StringComparison.OrdinalIgnoreCase) ||
            q.Contains("删除", StringComparison.OrdinalIgnoreCase))
        {
            return "";
        }
        var needHelp = q.Contains("mod", StringComparison.OrdinalIgnoreCase) ||
                       q.Contains("模组", StringComparison.OrdinalIgnoreCase) ||
                       q.Contains("崩", StringComparison.OrdinalIgnoreCase) ||
                       q.Contains("闪退", StringComparison.OrdinalIgnoreCase) ||
                       q.Contains("报错", StringComparison.OrdinalIgnoreCase) ||
                       q.Contains("日志", StringComparison.OrdinalIgnoreCase) ||
                       q.Contains("启动", StringComparison.OrdinalIgnoreCase) ||
                       q.Contains("失败", StringComparison.OrdinalIgnoreCase) ||
                       q.Contains("不兼容", StringComparison.OrdinalIgnoreCase) ||
                       q.Contains("卡", StringComparison.OrdinalIgnoreCase) ||
                       q.Contains("内存", StringComparison.OrdinalIgnoreCase) ||
                       q.Contains("java", StringComparison.OrdinalIgnoreCase) ||
                       q.Contains("优化", StringComparison.OrdinalIgnoreCase) ||
                       q.Contains("修复", StringComparison.OrdinalIgnoreCase);
        if (!needHelp && string.IsNullOrWhiteSpace(attachedLog))
        {
            return "";
        }
        var inst = Core.SelectedInstance;
        var sb = new StringBuilder();
        try
        {
            sb.AppendLine(Cap(ScanMods(inst, Core.ModsDirFor(inst)), 5000));
        }
        catch (Exception ex)
        {
            sb.AppendLine("扫描模组失败：" + ex.Message);
        }
        // An attached log is already sent with the request, so the local log is read only when
        // none was attached.
        if (string.IsNullOrWhiteSpace(attachedLog))
        {
            try
            {
                sb.AppendLine(Cap(ReadLog(inst, 80), 4000));
            }
            catch (Exception ex)
            {
                sb.AppendLine("读取日志失败：" + ex.Message);
            }
        }
        try
        {
            sb.AppendLine(Cap(ListCrashes(inst), 2000));
        }
        catch (Exception ex)
        {
            sb.AppendLine("读取崩溃报告失败：" + ex.Message);
        }
        try
        {
            sb.AppendLine(Cap(await JavaCheckAsync(), 2000));
        }
        catch (Exception ex)
        {
            sb.AppendLine("检查 Java 失败：" + ex.Message);
        }
        // Each section is capped first, up to about 13000 characters together, and then the whole
        // text is capped at 9000, so later sections such as the Java info can be cut off.
        return Cap(sb.ToString(), 9000);
    }

    /// <summary>
    /// The marker is appended after max characters, so the result can be longer than max. For
    /// example, a 10000-character text with max 9000 returns 9000 characters plus the marker.
    /// </summary>
    private static string Cap(string text, int max)
    {
        if (text.Length <= max)
        {
            return text;
        }
        return text[..max] + "\n...(已截断)";
    }

    private static async Task<string> JavaCheckAsync()
    {
        // Uses the Java list stored in settings and scans only when that list is empty.
        var javas = Core.Settings.Javas.Count > 0
            ? Core.Settings.Javas
            : await JavaService.ScanJavas(Core.Settings);
        var sb = new StringBuilder();
        // Converts bytes to GiB with one decimal; 17179869184 bytes shows as 16.0.
        sb.AppendLine("物理内存：" + (AutoTuneService.TotalPhysicalMemoryBytes() / 1024.0 / 1024.0 / 1024.0).ToString("0.0") + " GB");
        sb.AppendLine("当前设置：" + Core.Settings.MinMemory + "-" + Core.Settings.MaxMemory + " MB");
        sb.AppendLine("默认 Java：" + (string.IsNullOrEmpty(Core.Settings.JavaPath) ? "未设置" : Core.Settings.JavaPath));
        if (javas.Count == 0)
        {
            sb.AppendLine("没有扫描到 Java。");
        }
        foreach (var j in javas)
        {
            sb.AppendLine($"- Java {j.Major}  {j.Name}  {j.JavaPath}");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Tests plain TCP reachability of port 443 on five fixed hosts, one after another, with a
    /// 4-second limit each, so a fully blocked network takes about 20 seconds. No TLS or HTTP
    /// request is made.
    /// </summary>
    private static async Task<string> NetworkCheckAsync()
    {
        var hosts = new[]
        {
            ("Mojang 版本清单", "launchermeta.mojang.com", 443),
            ("Mojang 资源库", "resources.download.minecraft.net", 443),
            ("Modrinth", "api.modrinth.com", 443),
            ("CurseForge CDN", "edge.forgecdn.net", 443),
            ("BMCLAPI 镜像", "bmclapi2.bangbang93.com", 443)
        };
        var sb = new StringBuilder();
        foreach (var (name, host, port) in hosts)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                using var client = new TcpClient();
                var connect = client.ConnectAsync(host, port);
                // On timeout the pending connect is abandoned and the client is disposed when the
                // using scope ends. Timeouts and connection errors both land in the catch and are
                // reported as unreachable.
                if (await Task.WhenAny(connect, Task.Delay(4000)) != connect || !client.Connected)
                {
                    throw new TimeoutException();
                }
                sw.Stop();
                sb.AppendLine($"- {name}（{host}）：正常，{sw.ElapsedMilliseconds} ms");
            }
            catch (Exception)
            {
                sb.AppendLine($"- {name}（{host}）：不通（超时或被墙），建议开镜像源或代理");
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// With apply false, only the recommendation summary is returned. Applying is refused while the
    /// instance is running, and a null confirm applies without asking.
    /// </summary>
    private static async Task<string> AutoTuneAsync(InstanceInfo? inst, bool apply, Func<string, string, bool>? confirm)
    {
        var rec = await AutoTuneService.BuildAsync(inst, Core.Settings);
        if (!apply)
        {
            return rec.Summary();
        }
        if (inst is not null && Core.IsInstanceRunning(inst.Id))
        {
            return "实例正在运行，先关闭游戏再应用。";
        }
        if (confirm is not null && !confirm("AI 自动优化", rec.Summary() + "\n\n是否应用这些设置？"))
        {
            return "用户取消应用。";
        }
        AutoTuneService.Apply(rec, inst, Core.Settings);
        return "已应用：" + rec.Summary();
    }

    /// <summary>
    /// Disabling renames x.jar to x.jar.disabled; enabling strips the .disabled suffix, so
    /// 'a.jar.disabled' becomes 'a.jar'. Only the name part of file is used, which keeps the rename
    /// inside dir. A null confirm makes the change without asking.
    /// </summary>
    private static string ToggleMod(string dir, string file, bool disable, Func<string, string, bool>? confirm)
    {
        var name = Path.GetFileName(file);
        if (string.IsNullOrEmpty(name))
        {
            return "缺少文件名。";
        }
        var src = disable ? Path.Combine(dir, name) : Path.Combine(dir, name);
        // Existence is checked here only when disabling. When enabling, a missing file shows up as
        // File.Move throwing, which the catch reports.
        if (!File.Exists(src) && disable)
        {
            return "找不到模组：" + name;
        }
        if (disable && !src.EndsWith(".jar", StringComparison.OrdinalIgnoreCase))
        {
            return "只能禁用 .jar 文件。";
        }
        if (!disable && !src.EndsWith(".jar.disabled", StringComparison.OrdinalIgnoreCase))
        {
            return "只能启用 .jar.disabled 文件。";
        }
        if (confirm is not null)
        {
            var ok = confirm(disable ? "禁用模组" : "启用模组",
                (disable ? "确定禁用 " : "确定重新启用 ") + name + "？");
            if (!ok)
            {
                return "用户取消。";
            }
        }
        try
        {
            if (disable)
            {
                // File.Move throws when the target name already exists, and the catch reports that
                // as a failed operation.
                File.Move(src, src + ".disabled");
            }
            else
            {
                File.Move(src, src[..^".disabled".Length]);
            }
            return (disable ? "已禁用 " : "已启用 ") + name;
        }
        catch (Exception ex)
        {
            return "操作失败：" + ex.Message;
        }
    }

    /// <summary>
    /// Opens the folder in the platform's file manager. Failures are ignored, and the caller
    /// reports the folder as opened either way.
    /// </summary>
    private static void OpenFolder(string path)
    {
        try
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true });
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                Process.Start(new ProcessStartInfo("open", "\"" + path + "\"") { UseShellExecute = true });
            }
            else
            {
                Process.Start(new ProcessStartInfo("xdg-open", "\"" + path + "\"") { UseShellExecute = true });
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Moves the jar into a .nova-quarantine subfolder of the mods directory instead of deleting
    /// it. The yyyyMMdd-HHmmss prefix keeps repeated quarantines of the same name from colliding,
    /// unless they fall within the same second. Because ScanMods searches only the top directory,
    /// quarantined files drop out of scans.
    /// </summary>
    private static string QuarantineMod(string dir, string file, Func<string, string, bool>? confirm)
    {
        var name = Path.GetFileName(file);
        if (string.IsNullOrEmpty(name))
        {
            return "缺少文件名。";
        }
        var src = Path.Combine(dir, name);
        if (!File.Exists(src))
        {
            return "找不到模组：" + name;
        }
        if (confirm is not null && !confirm("隔离模组", "把 " + name + " 移到 mods/.nova-quarantine？不会删除文件。"))
        {
            return "用户取消。";
        }
        try
        {
            var qdir = Path.Combine(dir, ".nova-quarantine");
            Directory.CreateDirectory(qdir);
            var dst = Path.Combine(qdir, DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + name);
            File.Move(src, dst);
            return "已隔离到 " + dst;
        }
        catch (Exception ex)
        {
            return "隔离失败：" + ex.Message;
        }
    }
}
