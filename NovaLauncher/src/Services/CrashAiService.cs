/*
 * Produces a crash diagnosis from the tail of a game log, and checks for or runs one-click repairs
 * of the current instance. AnalyzeAsync takes its text from the caller, the newest log file or the
 * in-memory LogBus. It masks session tokens and hashes the masked text into a cache key. On a
 * cache miss it asks the platform chat service when a token is held and the platform is online,
 * and falls back to the local CrashAnalyzer rules otherwise or on failure. It then adds a fixable
 * count from VersionDiagnostics. One Gate semaphore lets a single analysis run at a time, and
 * CacheLock guards the one cached result that Reset clears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using NovaLauncher.Models;

namespace NovaLauncher.Services
{
    /// <summary>
    /// 崩溃日志分析服务：AI 分析（失败回退本地规则）+ 检查 / 执行一键自动修复。
    /// </summary>
    public static class CrashAiService
    {
        /// <summary>取最后 N 行、最多读 32 KB。</summary>
        private const int MaxLines = 200;
        /// <summary>
        /// ReadTail counts this limit in bytes of the file, while TailFromBus counts it in
        /// characters of the joined text.
        /// </summary>
        private const int MaxBytes = 32 * 1024;
        /// <summary>
        /// Passed to Task.WaitAsync in AnalyzeWithAiAsync; past it the wait ends with a
        /// TimeoutException and the local rules are used instead.
        /// </summary>
        private static readonly TimeSpan AiTimeout = TimeSpan.FromSeconds(45);

        /// <summary>
        /// Held for a whole AnalyzeAsync call, so a second caller waits until the first has stored
        /// its result and may then receive it as a cache hit.
        /// </summary>
        private static readonly SemaphoreSlim Gate = new(1, 1);
        private static readonly object CacheLock = new();
        private static string _lastKey = "";
        /// <summary>
        /// Only the most recent result is kept; analysing a different log replaces it.
        /// </summary>
        private static CrashAiResult? _last;

        /// <summary>
        /// Matches the value after --accessToken or --session on a launch command line; the flag
        /// group includes the following whitespace, so the replacement keeps the original spacing.
        /// </summary>
        private static readonly Regex SecretRx = new(
            @"(?<flag>--accessToken\s+|--session\s+)(?<val>\S+)",
            RegexOptions.Compiled);

        /// <summary>丢弃上次分析缓存。</summary>
        public static void Reset()
        {
            lock (CacheLock) { _lastKey = ""; _last = null; }
        }

        /// <summary>
        /// 开始分析日志。logText 为空则读最近的日志文件（实例 logs/ 或 GamePath/logs/）。
        /// 日志无变化且结果已缓存且未 force 时直接返回缓存（FromCache）。
        /// 全程 try/catch 包裹；平台离线 / AI 超时回退本地规则。
        /// </summary>
        public static async Task<CrashAiResult> AnalyzeAsync(string? logText = null, bool force = false,
            CancellationToken ct = default)
        {
            // Awaited before the try, so a cancellation while waiting reaches the caller as an
            // exception rather than the cancelled result, and the finally does not release a slot
            // that was never taken.
            await Gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var text = logText;
                if (string.IsNullOrWhiteSpace(text))
                    text = await Task.Run(ReadLatestLogTail, ct).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(text))
                    text = TailFromBus();
                if (string.IsNullOrWhiteSpace(text))
                {
                    return new CrashAiResult { Ok = false, Summary = "没有可分析的日志", Error = "没有可分析的日志" };
                }

                // Masking comes before hashing and splitting, so the AI request, the local rules
                // and the cache key all work on the masked text.
                text = MaskSecrets(text);
                var lines = text.Split('\n');
                var key = KeyOf(text);
                lock (CacheLock)
                {
                    // A cache hit returns a copy marked FromCache, so the caller that holds the
                    // fresh result keeps its own flag.
                    if (!force && _last != null && _lastKey == key)
                    {
                        var hit = _last.Copy();
                        hit.FromCache = true;
                        return hit;
                    }
                }

                CrashAiResult result;
                if (PlatformService.HasToken && !PlatformService.Offline)
                {
                    result = await AnalyzeWithAiAsync(text, lines, ct).ConfigureAwait(false);
                    if (!result.Ok)
                    {
                        // A failed or unparsable AI answer becomes a local-rules result that keeps
                        // the AI's error text, so the user can see why the fallback happened.
                        var fallback = BuildLocal(lines);
                        fallback.Error = result.Error ?? "AI 分析不可用，已回退本地规则";
                        result = fallback;
                    }
                }
                else
                {
                    result = BuildLocal(lines);
                    // The Error text tells the user whether the local rules ran because the
                    // platform is offline or because no account token is held.
                    result.Error = PlatformService.Offline
                        ? "平台离线，已使用本地规则分析"
                        : "未登录 Nova 账号，已使用本地规则分析";
                }

                // LogKey and At are stamped on fallback results too, so cached local results are
                // reused in the same way as AI ones.
                result.LogKey = key;
                result.At = DateTime.Now;
                // The fixable check must not sink a finished analysis. On any error but a
                // cancellation it simply reports nothing to fix.
                try
                {
                    // AutoFixable comes only from the instance diagnostics here, not from anything
                    // in the AI answer.
                    var (auto, fixable) = await CheckFixableAsync(ct).ConfigureAwait(false);
                    result.AutoFixable = auto;
                    result.FixableCount = fixable;
                }
                catch when (!ct.IsCancellationRequested)
                {
                    result.AutoFixable = false;
                    result.FixableCount = 0;
                }

                // Local fallback results are stored as well, so the same log is answered from
                // cache until force is set, Reset is called or the log changes.
                lock (CacheLock) { _lastKey = key; _last = result; }
                return result;
            }
            catch (OperationCanceledException)
            {
                // Reached when a cancellation arises inside the work, such as one rethrown by
                // CheckFixableAsync or AnalyzeWithAiAsync.
                return new CrashAiResult { Ok = false, Summary = "分析已取消", Error = "分析已取消" };
            }
            catch (Exception ex)
            {
                try
                {
                    // This fallback rereads the LogBus buffer rather than the text being analysed,
                    // so a caller-supplied log is not what the rules see on this path.
                    var fallback = BuildLocal(TailFromBus().Split('\n'));
                    fallback.Error = "AI 分析异常，已回退本地规则：" + ex.Message;
                    return fallback;
                }
                catch
                {
                    // If even the fallback throws, the failed result carries the message of the
                    // first exception.
                    return new CrashAiResult { Ok = false, Summary = "AI 分析失败", Error = ex.Message };
                }
            }
            finally
            {
                // Runs on every path once the Gate was entered, including the early returns for a
                // cache hit or for no log.
                Gate.Release();
            }
        }

        /// <summary>检查当前选中的实例是否存在可一键自动修复的问题（不阻塞太久）。</summary>
        public static async Task<(bool auto, int fixable)> CheckFixableAsync(CancellationToken ct = default)
        {
            try
            {
                var inst = CurrentInstance();
                if (inst == null || inst.Id.IsNullOrEmpty()) return (false, 0);
                var diag = new VersionDiagnostics(Core.GamePath, Core.Settings).WithInstance(inst);
                var (issues, _) = await Task.Run(() => diag.DiagnoseAsync(inst.Id, ct), ct)
                    .ConfigureAwait(false);
                // Only issues that are auto-fixable and not already fixed are counted.
                var fixable = issues.Where(i => i.AutoFixable && !i.Fixed).Count();
                return (fixable > 0, fixable);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch
            {
                return (false, 0);
            }
        }

        /// <summary>一键修复当前实例（VersionDiagnostics.RepairAsync）。返回 repaired 标记。</summary>
        public static async Task<(bool repaired, string message)> RepairAsync(
            Action<string>? note = null, CancellationToken ct = default)
        {
            try
            {
                var inst = CurrentInstance();
                if (inst == null || inst.Id.IsNullOrEmpty())
                    return (false, "没有选中的实例，无法自动修复");

                var diag = new VersionDiagnostics(Core.GamePath, Core.Settings).WithInstance(inst);
                // Diagnosis and repair run on a pool thread, so note can be invoked from there and
                // a UI caller has to marshal its updates.
                return await Task.Run(async () =>
                {
                    var (issues, ver) = await diag.DiagnoseAsync(inst.Id, ct).ConfigureAwait(false);
                    // RepairAsync needs the parsed version, so without it no repair is attempted.
                    if (ver == null)
                        return (false, "版本信息解析失败，无法自动修复");

                    var auto = issues.Where(i => i.AutoFixable && !i.Fixed).ToList();
                    if (auto.Count == 0)
                        return (false, "没有可自动修复的项目，请按建议手动处理");

                    note?.Invoke($"发现 {auto.Count} 个可自动修复项，开始修复…");
                    // The full issue list is passed here, not just the auto-fixable subset counted
                    // above.
                    var ok = await diag.RepairAsync(issues, ver,
                        m => note?.Invoke(m), ct).ConfigureAwait(false);
                    return (ok, ok
                        ? "自动修复完成，建议重新启动游戏验证"
                        : "部分项目修复失败，请稍后重试或手动处理");
                }, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Covers both cancellation of ct and any cancellation raised inside diagnosis or
                // repair.
                return (false, "修复已取消");
            }
            catch (Exception ex)
            {
                return (false, "修复失败：" + ex.Message);
            }
        }

        // ================================================================
        // AI
        // ================================================================

        private static async Task<CrashAiResult> AnalyzeWithAiAsync(string tail, string[] lines,
            CancellationToken ct)
        {
            try
            {
                // The local rule match is computed first so that its title can be appended to the
                // prompt as a preliminary judgement.
                var local = CrashAnalyzer.Analyze(lines);
                var hint = "你是 Minecraft 启动器崩溃诊断助手。下面是一次异常退出的日志尾部（最多 200 行）。" +
                           "请用中文分析，并只输出一个 JSON 对象，不要 Markdown 代码块。" +
                           "JSON 字段：summary（一句话摘要）、causes（可能原因，字符串数组）、" +
                           "suggestions（可执行的修复建议，字符串数组）、autoFixable（是否可通过" +
                           "重下客户端/依赖库/资源索引或自动安装 Java 修复，布尔值）。" +
                           "不要编造日志中不存在的信息。";

                if (local != null)
                    hint += $"\n本地规则初步判断：{local.Title}。";

                var history = new List<(string, string)>();
                var aiTask = PlatformService.ChatAsync(hint, tail, history, null);
                // WaitAsync only stops waiting: after 45 seconds it throws TimeoutException, while
                // the chat task itself is left running.
                var aiResult = await aiTask.WaitAsync(AiTimeout, ct).ConfigureAwait(false);

                if (!aiResult.Ok)
                    return new CrashAiResult { Ok = false, FromAi = true, Error = aiResult.Error ?? "AI 请求失败" };
                // Checked after Ok, so a refusal is only looked at on an otherwise successful
                // reply.
                if (aiResult.Refused)
                    return new CrashAiResult { Ok = false, FromAi = true, Error = "AI 拒绝分析该日志" };

                var result = ParseAi(aiResult.Reply ?? "");
                // ParseAi fails only when the reply yields a blank summary, so this message means
                // the AI returned nothing usable.
                if (!result.Ok) result.Error = "AI 返回内容无法解析";
                return result;
            }
            catch (TimeoutException)
            {
                return new CrashAiResult { Ok = false, FromAi = true, Error = "AI 响应超时，已回退本地规则" };
            }
            catch (OperationCanceledException)
            {
                // Rethrown so AnalyzeAsync reports the cancellation instead of falling back to the
                // local rules.
                throw;
            }
            catch (Exception ex)
            {
                return new CrashAiResult { Ok = false, FromAi = true, Error = "AI 请求异常：" + ex.Message };
            }
        }

        /// <summary>解析 AI 返回的 JSON（兼容 ```json ... ``` 代码块）。</summary>
        private static CrashAiResult ParseAi(string reply)
        {
            // Ok starts true, so any nonblank reply counts as success even when it holds no JSON.
            var result = new CrashAiResult { Ok = true, FromAi = true };
            var json = ExtractJson(reply);
            if (json != null)
            {
                try
                {
                    using var doc = JsonDocument.Parse(json);
                    var root = doc.RootElement;
                    result.Summary = ReadString(root, "summary");
                    result.Causes = ReadStringArray(root, "causes");
                    result.Suggestions = ReadStringArray(root, "suggestions");
                }
                catch { }
            }

            // On missing or broken JSON the trimmed raw reply becomes the summary; a plain-text
            // answer thus shows as the summary with empty Causes and Suggestions.
            if (string.IsNullOrWhiteSpace(result.Summary))
                result.Summary = (reply ?? "").Trim();
            // Caps the summary at 600 characters plus an ellipsis, which mainly matters when the
            // whole raw reply was used.
            if (result.Summary.Length > 600)
                result.Summary = result.Summary.Substring(0, 600) + "…";
            if (string.IsNullOrWhiteSpace(result.Summary))
                result.Ok = false;
            return result;
        }

        // ================================================================
        // 本地回退
        // ================================================================

        private static CrashAiResult BuildLocal(string[] lines)
        {
            // Starts as Ok; only an exception from the analysers turns it into a failure.
            var result = new CrashAiResult { Ok = true, FromAi = false };
            try
            {
                var hint = CrashAnalyzer.Analyze(lines);
                // Settings may be null here, in which case 0 is passed as the memory value.
                var issues = CrashAnalyzer.AnalyzeLog(lines, Core.Settings?.MaxMemory ?? 0);

                // Summary precedence is the CrashAnalyzer.Analyze match title, then the first
                // AnalyzeLog issue title, then a fixed no-anomaly text.
                result.Summary = hint?.Title
                    ?? issues.FirstOrDefault()?.Title
                    ?? "日志中未发现明显异常";

                if (hint != null)
                {
                    if (!string.IsNullOrWhiteSpace(hint.Detail))
                        result.Causes.Add(hint.Detail);
                    if (!string.IsNullOrWhiteSpace(hint.Solution))
                        result.Suggestions.Add(hint.Solution);
                }

                foreach (var issue in issues)
                {
                    var evidence = issue.Evidence.FirstOrDefault();
                    // Each cause is the issue title with its first evidence line appended after a
                    // full-width colon, or the bare title when there is no evidence.
                    var cause = string.IsNullOrWhiteSpace(evidence)
                        ? issue.Title
                        : issue.Title + "：" + evidence;
                    // The Contains checks keep duplicates out when several issues share a title
                    // and evidence or the same advice.
                    if (!result.Causes.Contains(cause))
                        result.Causes.Add(cause);
                    if (!string.IsNullOrWhiteSpace(issue.Suggestion)
                        && !result.Suggestions.Contains(issue.Suggestion))
                        result.Suggestions.Add(issue.Suggestion);
                    // The loop stops only once both lists reach five, so one list can grow past
                    // five while the other stays short, for example when issues carry no
                    // suggestion.
                    if (result.Causes.Count >= 5 && result.Suggestions.Count >= 5)
                        break;
                }
            }
            catch (Exception ex)
            {
                result.Ok = false;
                result.Summary = "本地规则分析失败";
                result.Error = ex.Message;
            }
            return result;
        }

        // ================================================================
        // 工具
        // ================================================================

        private static string ReadString(JsonElement root, string name)
        {
            // Names match case-insensitively and the first property with that name and a string
            // value wins; a same-named property of another kind is skipped, and an empty string is
            // returned when none matches.
            foreach (var p in root.EnumerateObject())
            {
                if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)
                    && p.Value.ValueKind == JsonValueKind.String)
                    return p.Value.GetString() ?? "";
            }
            return "";
        }

        private static List<string> ReadStringArray(JsonElement root, string name)
        {
            var list = new List<string>();
            foreach (var p in root.EnumerateObject())
            {
                if (!string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
                // The first property with a matching name decides the result: if it is not an
                // array the list stays empty, even if a later same-named property is one.
                if (p.Value.ValueKind != JsonValueKind.Array) break;
                foreach (var item in p.Value.EnumerateArray())
                {
                    // Non-string and blank items are dropped and the rest are trimmed, so ["  a ",
                    // 3, ""] yields ["a"].
                    if (item.ValueKind != JsonValueKind.String) continue;
                    var s = item.GetString();
                    if (!string.IsNullOrWhiteSpace(s)) list.Add(s.Trim());
                }
                break;
            }
            return list;
        }

        /// <summary>从 AI 回复里提取第一个 { 到最后一个 }（处理 ```json 代码块）。</summary>
        private static string? ExtractJson(string reply)
        {
            if (string.IsNullOrWhiteSpace(reply)) return null;
            // Takes the first "{" through the last "}" inclusive, which strips a surrounding
            // ```json fence; a reply holding two separate objects yields a span that fails to
            // parse, and ParseAi then uses the raw reply.
            var start = reply.IndexOf("{", StringComparison.Ordinal);
            var end = reply.LastIndexOf('}');
            if (start < 0 || end <= start) return null;
            return reply[start..(end + 1)];
        }

        private static string MaskSecrets(string text)
        {
            try
            {
                return SecretRx.Replace(text, m =>
                {
                    var flag = m.Groups["flag"].Value;
                    var val = m.Groups["val"].Value;
                    string Masked;
                    // Values of ten characters or fewer are fully starred; longer ones keep the
                    // first six and last four, so a 16-character value becomes 6 characters, 6
                    // stars and 4 characters, keeping its length.
                    if (val.Length <= 10)
                        Masked = new string('*', val.Length);
                    else
                        Masked = val.Substring(0, 6) +
                                 new string('*', val.Length - 10) +
                                 val.Substring(val.Length - 4);
                    return flag + Masked;
                });
            }
            catch
            {
                return text;
            }
        }

        /// <summary>日志内容的 SHA256（缓存键）。</summary>
        private static string KeyOf(string text)
        {
            try
            {
                // SHA-256 of the UTF-8 bytes of the masked text; equal text yields an equal key,
                // which is what lets AnalyzeAsync reuse its cached result.
                using var sha = System.Security.Cryptography.SHA256.Create();
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
                return HexCompat.ToHexString(hash);
            }
            catch
            {
                // If hashing throws, the text length in decimal serves as the key.
                return text.Length.ToString();
            }
        }

        private static string TailFromBus()
        {
            try
            {
                var lines = LogBus.Snapshot();
                if (lines.Count == 0) return "";
                // Keeps the last 200 lines, so 500 buffered lines skip the first 300, and then the
                // last 32768 characters of the joined text, which may begin mid-line.
                var tail = lines.Count > MaxLines ? lines.Skip(lines.Count - MaxLines).ToList() : lines;
                var text = string.Join("\n", tail);
                if (text.Length > MaxBytes)
                    text = text.Substring(text.Length - MaxBytes);
                return text;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>读最近的日志文件（实例 logs/ 或 GamePath/logs/ 下的 latest.log，找不到取最新 .log）。</summary>
        private static string ReadLatestLogTail()
        {
            try
            {
                var candidates = new List<string>();
                var inst = CurrentInstance();
                // The instance logs directory is added first, so its latest.log is preferred over
                // the one under GamePath.
                if (inst != null && !string.IsNullOrWhiteSpace(inst.Path))
                    candidates.Add(Path.Combine(inst.Path, "logs"));
                if (!string.IsNullOrWhiteSpace(Core.GamePath))
                    candidates.Add(Path.Combine(Core.GamePath, "logs"));

                string? latest = null;
                // Distinct drops the second entry when the instance path and GamePath give the
                // same logs directory, ignoring case.
                foreach (var dir in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    try
                    {
                        var p = Path.Combine(dir, "latest.log");
                        if (File.Exists(p)) { latest = p; break; }
                    }
                    catch { }
                }

                if (latest == null)
                {
                    var newest = DateTime.MinValue;
                    // Without any latest.log, the *.log file with the newest last-write time
                    // across both directories is used.
                    foreach (var dir in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        try
                        {
                            if (!Directory.Exists(dir)) continue;
                            foreach (var f in Directory.EnumerateFiles(dir, "*.log",
                                         SearchOption.TopDirectoryOnly))
                            {
                                var t = File.GetLastWriteTimeUtc(f);
                                if (t > newest) { newest = t; latest = f; }
                            }
                        }
                        catch { }
                    }
                }

                // The empty string makes AnalyzeAsync try the LogBus buffer next.
                if (latest == null) return "";
                return ReadTail(latest);
            }
            catch
            {
                return "";
            }
        }

        private static string ReadTail(string path)
        {
            try
            {
                // ReadWrite and Delete sharing let the file be opened while the game still holds
                // it open for writing.
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                var length = fs.Length;
                // A 100000-byte file gives start 67232 and reads 32768 bytes; a 5000-byte file is
                // read whole from offset 0.
                var start = Math.Max(0L, length - MaxBytes);
                fs.Seek(start, SeekOrigin.Begin);
                // Fits in an int because it is at most MaxBytes.
                var toRead = (int)(length - start);
                var buf = new byte[toRead];
                int read = 0;
                // Read may return fewer bytes than asked, so it loops; a zero return ends the loop
                // if the file shrank meanwhile, and only the bytes read are decoded.
                while (read < toRead)
                {
                    var n = fs.Read(buf, read, toRead - read);
                    if (n <= 0) break;
                    read += n;
                }
                var text = Encoding.UTF8.GetString(buf, 0, read);
                // 去掉可能被截断的首行
                if (start > 0)
                {
                    // Dropping the first line also drops any UTF-8 character that the byte offset
                    // split in half.
                    var nl = text.IndexOf('\n');
                    if (nl >= 0) text = text[(nl + 1)..];
                }
                // CRLF and lone CR become LF before splitting, so the 200-line cap counts real
                // lines whatever the line endings.
                var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
                if (lines.Length > MaxLines)
                    lines = lines.Skip(lines.Length - MaxLines).ToArray();
                return string.Join("\n", lines);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>取当前实例（SelectedInstance 或按 LastInstanceId 查找）。</summary>
        private static InstanceInfo? CurrentInstance()
        {
            try
            {
                // The selected instance is used only when it has an Id; otherwise the
                // LastInstanceId setting is looked up among the instances under GamePath, ignoring
                // case.
                var sel = Core.SelectedInstance;
                if (sel != null && !sel.Id.IsNullOrEmpty()) return sel;
                var id = Core.Settings.LastInstanceId;
                if (string.IsNullOrWhiteSpace(id)) return null;
                return VersionResolver.ListInstances(Core.GamePath)
                    .FirstOrDefault(i => string.Equals(i.Id, id, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                // Any lookup error means no instance, which makes the fixable check report zero
                // and repair decline.
                return null;
            }
        }
    }
}
