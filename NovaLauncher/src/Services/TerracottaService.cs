/*
 * Installs and runs a local multiplayer networking daemon and drives it over HTTP on 127.0.0.1.
 * Launch uses a semaphore so only one startup runs at a time. It makes sure the executable exists
 * in a versioned folder under local app data; if not, it downloads a tar.gz from each mirror in
 * turn, checks it and unpacks it. StartAndWaitPort then starts the process in a fresh temp
 * directory and polls a port file for its HTTP port. Port, Process and _workDir form the
 * per-instance state that Invalidate and Shutdown clear. A static weak list lets ShutdownAll kill
 * every live instance on exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace NovaLauncher.Services;

/// <summary>
/// Terracotta | 陶瓦联机（完全集成版）。
///
/// 架构：
/// - 下载并在临时工作目录中启动陶瓦 terracotta 守护进程；
/// - 通过进程的 --hmcl 端口文件取得 HTTP 控制端口；
/// - 陶瓦的全部后续操作均通过本地 HTTP 接口完成。
/// </summary>
public class TerracottaService
{
    /// <summary>
    /// The version is part of both the install folder and the download file names, so changing it
    /// leads to a fresh install in a new folder.
    /// </summary>
    public const string Version = "0.4.2";

    /// <summary>联机功能的来源与许可说明。</summary>
    public const string LicenseNote = "联机功能由 Terracotta | 陶瓦联机 (by Burning_TNT) 提供，基于 EasyTier，AGPL-3.0 附例外条款：Nova 仅调用未修改的官方二进制。";

    private static readonly string ToolsRoot =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "NovaLauncher", "tools", "terracotta", Version);

    private static readonly string ExePath = Path.Combine(ToolsRoot, "terracotta.exe");

    /// <summary>
    /// 陶瓦下载源轮换（依次尝试）。
    /// </summary>
    private static readonly List<string> DownloadUrls = new()
    {
        $"https://gitee.com/burningtnt/Terracotta/releases/download/v{Version}/terracotta-{Version}-{{ARCH}}-pkg.tar.gz",
        $"https://cnb.cool/HMCL-Terracotta/Terracotta/-/releases/download/v{Version}/terracotta-{Version}-{{ARCH}}-pkg.tar.gz",
        $"https://github.com/burningtnt/Terracotta/releases/download/v{Version}/terracotta-{Version}-{{ARCH}}-pkg.tar.gz",
    };

    /// <summary>
    /// Assigned only after a successful start, and deleted together with its contents by Invalidate
    /// or Shutdown.
    /// </summary>
    private string? _workDir;

    /// <summary>与 <see cref="ShutdownAll"/> 配对的实例表（弱引用）。</summary>
    private static readonly List<WeakReference<TerracottaService>> All = new();

    /// <summary>防竞态：并发 <see cref="Launch"/> 不得启动多个 terracotta。</summary>
    private readonly SemaphoreSlim _launchGate = new(1, 1);

    /// <summary>构造时登记到实例表。</summary>
    public TerracottaService()
    {
        // The list is shared by all instances, so both registration and ShutdownAll take the same
        // lock.
        lock (All)
        {
            // Dead references are pruned on each construction, so the list only grows with
            // instances that are still reachable.
            All.RemoveAll(w => !w.TryGetTarget(out _));
            All.Add(new WeakReference<TerracottaService>(this));
        }
    }

    /// <summary>整进程退出时同步终止「所有」陶瓦实例（与启停循环解耦）。</summary>
    public static void ShutdownAll()
    {
        TerracottaService[] alive;
        lock (All)
        {
            // The snapshot is taken and the list cleared inside the lock, while the kills run
            // outside it, so slow process termination never holds the lock. Instances are no
            // longer registered afterwards.
            alive = All.Select(w =>
            {
                w.TryGetTarget(out TerracottaService? t);
                return t;
            }).Where(t => t != null).ToArray()!;
            All.Clear();
        }

        foreach (TerracottaService? t in alive)
        {
            try
            {
                // Invalidate is used instead of Shutdown because it makes no HTTP call and waits
                // on nothing, so exit cannot stall on an unresponsive daemon.
                t!.Invalidate();
            }
            catch
            {
                /* 退出路径必须吞掉，不能卡死关窗 */
            }
        }
    }

    public Process? Process { get; private set; }
    public int? Port { get; private set; }

    /// <summary>
    /// Checks only the fixed name terracotta.exe; a binary under another name counts only after
    /// AdoptPackagedExe copies it.
    /// </summary>
    public bool IsInstalled => File.Exists(ExePath);

    /// <summary>
    /// 陶瓦官方压缩包常被解成「terracotta-0.4.2-windows-*.exe」而非包内 terracotta.exe。
    /// 若目录里已有可用二进制则接纳之，避免误报「安装包解压后未找到」并反复重下。
    /// </summary>
    private static string? FindPackagedExe()
    {
        try
        {
            if (!Directory.Exists(ToolsRoot)) return null;
            // Returns a terracotta*.exe whose name is not exactly terracotta.exe, or null when the
            // folder is missing, has no such file, or cannot be listed.
            return Directory.EnumerateFiles(ToolsRoot, "terracotta*.exe")
                .FirstOrDefault(p =>
                    !string.Equals(Path.GetFileName(p), "terracotta.exe", StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Copies rather than moves, so the packaged file stays. A failed copy leaves IsInstalled
    /// false, and EnsureInstalled then downloads again.
    /// </summary>
    private void AdoptPackagedExe()
    {
        if (IsInstalled) return;
        var src = FindPackagedExe();
        if (src == null) return;
        try
        {
            File.Copy(src, ExePath, overwrite: true);
        }
        catch
        {
            // 文件被占用等情况下忽略
        }
    }

    // ---------------- 支持性检查 ----------------
    private static string ArchClassifier() => RuntimeInformation.ProcessArchitecture switch
    {
        Architecture.Arm64 => "windows-arm64",
        _ => "windows-x86_64",
    };

    public static bool IsSupported()
    {
        // Both checks use the OS version the process reports; anything other than a Windows NT
        // platform with major version 10 or higher is refused.
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) return false;
        // 需要 Windows 10 及以上
        if (Environment.OSVersion.Version.Major < 10) return false;
        // The process architecture, not the OS architecture, decides: a 32-bit process on 64-bit
        // Windows is reported as unsupported.
        return ArchitectureCheck.Is64Bit();
    }

    private static class ArchitectureCheck
    {
        public static bool Is64Bit() =>
            RuntimeInformation.ProcessArchitecture is Architecture.X64 or Architecture.Arm64;
    }

    // ---------------- 下载与启动 ----------------
    public event Action<string, double, string, bool>? OnProgress; // step, percent(0-1), detail, isError

    /// <summary>向 UI 汇报当前步骤与进度（百分比 0~1，detail 为描述文字）。</summary>
    private void Report(string step, double p, string detail = "", bool error = false)
    {
        OnProgress?.Invoke(step, p, detail, error);
    }

    /// <summary>
    /// Returns immediately when the executable is already present, or can be adopted from a
    /// packaged name. Otherwise it downloads to a temp .dl file and renames it to .tar.gz once one
    /// mirror finishes, then checks the gzip, extracts it into ToolsRoot and confirms the
    /// executable now exists. Progress goes to OnProgress along the way.
    /// </summary>
    public async Task EnsureInstalled(CancellationToken ct)
    {
        AdoptPackagedExe();
        if (IsInstalled) return;

        Directory.CreateDirectory(ToolsRoot);
        var arch = ArchClassifier();
        var tarPath = Path.Combine(Path.GetTempPath(), $"nova-terracotta-{Version}.tar.gz");
        var dlPath = tarPath + ".dl";
        var urls = DownloadUrls.Select(u => u.Replace("{ARCH}", arch)).ToList();

        try
        {
            Exception? lastErr = null;
            // One file stream is reused for every mirror, and the await using block closes it
            // before the rename below.
            await using (var tmp = new FileStream(dlPath, FileMode.Create, FileAccess.Write))
            {
                var done = false;
                foreach (var url in urls)
                {
                    try
                    {
                        using var resp = await Http.Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
                        if (!resp.IsSuccessStatusCode)
                            throw new TerracottaException($"下载源返回 {resp.StatusCode}");
                        // Without a Content-Length header, total is -1 and no progress is reported
                        // during the download.
                        var total = resp.Content.Headers.ContentLength ?? -1L;
                        await using var src = await resp.Content.ReadAsStreamAsync(ct);
                        var buf = new byte[81920];
                        long got = 0;
                        int n;
                        while ((n = await src.ReadAsync(buf, 0, buf.Length, ct)) > 0)
                        {
                            await tmp.WriteAsync(buf, 0, n, ct);
                            got += n;
                            // For example, 5 MiB received of 10 MiB reports 0.5 with the detail
                            // "5.0 MB / 10.0 MB".
                            if (total > 0)
                                Report("下载陶瓦组件", (double)got / total,
                                    $"{got / 1024 / 1024d:N1} MB / {total / 1024 / 1024d:N1} MB");
                        }
                        done = true;
                        break;
                    }
                    catch (Exception e) when (e is not OperationCanceledException)
                    {
                        // A failed mirror truncates the partial data so the next mirror writes
                        // from byte 0. Cancellation is excluded from this catch, so it stops the
                        // whole install instead of moving on to the next URL.
                        lastErr = e;
                        tmp.SetLength(0);
                        tmp.Position = 0;
                        continue;
                    }
                }
                // The message carries only the last mirror's error; earlier failures are dropped.
                if (!done)
                    throw new TerracottaException("陶瓦组件下载失败（稍后重试或手动下载）：" + lastErr?.Message);
            }

            FileCompat.Move(dlPath, tarPath, overwrite: true);

            // 解压校验
            Report("校验", 0.9);
            // Only decompresses the first 16 bytes, which is enough to fail fast on a non-gzip or
            // empty download before extraction starts.
            VerifyGzip(tarPath);
            await ExtractPkg(tarPath, ct);
            AdoptPackagedExe();
            // The install counts as failed unless the fixed-name executable exists after
            // extraction and adoption.
            if (!IsInstalled) throw new TerracottaException("安装包解压后未找到 terracotta.exe");

            Report("就绪", 1);
        }
        finally
        {
            // Both temp files are removed whether the install succeeds or throws.
            try { if (File.Exists(tarPath)) File.Delete(tarPath); } catch { }
            try { if (File.Exists(dlPath)) File.Delete(dlPath); } catch { }
        }
    }

    private static void VerifyGzip(string tarGzPath)
    {
        try
        {
            using var fs = new FileStream(tarGzPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var gz = new GZipStream(fs, CompressionMode.Decompress);
            var probe = new byte[16];
            var n = gz.Read(probe, 0, probe.Length);
            // Zero decompressed bytes is reported as an empty archive.
            if (n <= 0) throw new TerracottaException("安装包校验失败：压缩包为空");
        }
        catch (TerracottaException) { throw; }
        catch (Exception ex)
        {
            // Any other decode or I/O error is wrapped, while the module's own exception above
            // passes through unchanged.
            throw new TerracottaException("安装包校验失败：不是有效的 gzip 压缩包（" + ex.Message + "）");
        }
    }

    /// <summary>陶瓦 Windows 压缩包内的可执行文件常名「terracotta-0.4.2-windows-x86_64.exe」；解到包根时统一改名为 terracotta.exe。</summary>
    private static string? MapPackageName(string name)
    {
        // Every file name that starts with terracotta and ends with .exe, in any case, is renamed
        // to terracotta.exe, and all other names pass through. As written it never returns null.
        if (name.StartsWith("terracotta", StringComparison.OrdinalIgnoreCase) &&
            name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            return "terracotta.exe";
        return name;
    }

    private async Task ExtractPkg(string tarGzPath, CancellationToken ct)
    {
        await using (var fs = new FileStream(tarGzPath, FileMode.Open, FileAccess.Read))
        await using (var gz = new GZipStream(fs, CompressionMode.Decompress))
        await using (var tr = new TarReader(gz, leaveOpen: false))
        {
            TarEntry? entry;
            while ((entry = tr.GetNextEntry()) != null)
            {
                // The archive is flattened: backslashes are normalized, directory entries are
                // skipped, and each file lands directly in ToolsRoot under its bare name, so a
                // later entry with the same name overwrites an earlier one.
                var rel = entry.Name.Replace('\\', '/');
                if (rel.EndsWith("/", StringComparison.Ordinal)) continue;
                var fname = MapPackageName(Path.GetFileName(rel));
                if (fname.IsNullOrEmpty()) continue;
                var dest = Path.Combine(ToolsRoot, fname);
                // File.Create truncates any existing file; an entry without a data stream leaves
                // an empty file.
                await using var outFs = File.Create(dest);
                if (entry.DataStream != null) await entry.DataStream.CopyToAsync(outFs, ct);
                await outFs.FlushAsync(ct);
                outFs.Close();
            }
        }
    }

    /// <summary>
    /// 启动陶瓦服务并等待端口文件出现。
    /// --hmcl 端口文件写在一次性的临时工作目录下，名称为 port.json。
    /// </summary>
    public async Task<int> Launch(CancellationToken ct)
    {
        // This fast path skips the gate. The second check inside it covers a launch that finished
        // while this call waited.
        if (Port is { } p) return p;

        await _launchGate.WaitAsync(ct);
        try
        {
            if (Port is { } p2) return p2;

            if (!IsSupported())
                throw new TerracottaException("当前设备不支持陶瓦联机（需要 Windows 10+ 并 64 位）");
            AdoptPackagedExe();
            // Only reached under the gate, so two concurrent launches cannot download or start the
            // daemon twice.
            await EnsureInstalled(ct);
            return await StartAndWaitPort(ct);
        }
        finally
        {
            _launchGate.Release();
        }
    }

    /// <summary>详见 <see cref="Launch"/> 说明。<see cref="Port"/> 仅在一切就绪后写入。</summary>
    private async Task<int> StartAndWaitPort(CancellationToken ct)
    {
        // Eight hex characters of a new GUID give each start its own directory, so an old
        // port.json is never read.
        var workDir = Path.Combine(Path.GetTempPath(), "nova-terracotta-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(workDir);
        var portFile = Path.Combine(workDir, "port.json");

        Process? proc = null;
        var sw = Stopwatch.StartNew();
        var exitedAt = -1L;
        try
        {
            // The port file path is quoted so directories with spaces in them survive as a single
            // argument.
            var psi = new ProcessStartInfo(ExePath, $"--hmcl \"{portFile}\"")
            {
                WorkingDirectory = workDir,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // 防重复：先确保没有旧进程
            try { if (Process is { HasExited: false }) ProcessCompat.KillTree(Process); } catch { }
            // Any previous process on this instance is killed and disposed before the new one
            // replaces it.
            Process?.Dispose();
            Process = Process.Start(psi);
            if (Process is null) throw new TerracottaException("terracotta 进程启动失败");
            proc = Process;

            // The file is polled every 120 ms for at most 20 seconds.
            while (sw.ElapsedMilliseconds < 20_000)
            {
                if (File.Exists(portFile))
                {
                    try
                    {
                        // The file may still be half written; IOException and JsonException are
                        // swallowed, and the read is retried on the next poll.
                        var content = await File.ReadAllTextAsync(portFile);
                        if (!content.IsNullOrWhiteSpace())
                        {
                            using var doc = JsonDocument.Parse(content);
                            if (doc.RootElement.TryGetProperty("port", out var pe) &&
                                pe.TryGetInt32(out var portVal) && portVal > 0)
                            {
                                // Setting Port here is what tells the finally block to keep the
                                // process and work directory.
                                Port = portVal;
                                return portVal;
                            }
                        }
                    }
                    catch (IOException) { }
                    catch (JsonException) { }
                }

                // After the process exits, it gets 2.5 more seconds for a late port file. For
                // example, an exit seen at 3000 ms fails on the first poll after 5500 ms.
                if (proc.HasExited)
                {
                    if (exitedAt < 0) exitedAt = sw.ElapsedMilliseconds;
                    else if (sw.ElapsedMilliseconds - exitedAt > 2500)
                    {
                        throw new TerracottaException("terracotta 进程已退出（端口未就绪），退出码 " + proc.ExitCode);
                    }
                }

                await Task.Delay(120, ct);
            }

            throw new TerracottaException("等待陶瓦服务就绪超时（端口未出现）");
        }
        catch (Exception)
        {
            // 失败时尽力通知陶瓦服务退出
            await TryPanicAsync(portFile);
            // The original exception is rethrown after the peaceful shutdown attempt; the finally
            // block below then kills and cleans up.
            throw;
        }
        finally
        {
            // 未成功记录端口时，终止本次启动的 proc，不依赖可能已被清空的 Process
            if (!Port.HasValue && proc != null)
            {
                try
                {
                    // This kills the process started in this call, held in proc, even if Process
                    // has since been replaced or cleared.
                    if (!proc.HasExited) ProcessCompat.KillTree(proc);
                }
                catch { }

                try
                {
                    proc.WaitForExit(5000);
                }
                catch { }

                try
                {
                    proc.Dispose();
                }
                catch { }

                // Process is cleared only if it still refers to this run's process, so a newer
                // process stored there is left alone.
                if (ReferenceEquals(Process, proc)) Process = null;
            }

            // A failed start deletes its temp directory, and a successful one keeps it in _workDir
            // for later cleanup.
            if (Port == null)
            {
                try { if (Directory.Exists(workDir)) Directory.Delete(workDir, recursive: true); } catch { }
            }
            else
            {
                _workDir = workDir;
            }
        }
    }

    /// <summary>
    /// Reads the port from the port file, if one was written, and sends a peaceful panic request
    /// with a 3-second limit. Every failure is ignored.
    /// </summary>
    private static async Task TryPanicAsync(string portFile)
    {
        try
        {
            if (!File.Exists(portFile)) return;
            var content = File.ReadAllText(portFile);
            using var doc = JsonDocument.Parse(content);
            if (!doc.RootElement.TryGetProperty("port", out var pe) || !pe.TryGetInt32(out var port) || port <= 0) return;
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            using var _ = await Http.Client.GetAsync($"http://127.0.0.1:{port}/panic?peaceful=true", cts.Token);
        }
        catch { /* 尽力而为 */ }
    }

    /// <summary>直接终止陶瓦进程树</summary>
    public void Invalidate()
    {
        // Clearing Port first makes later Api calls fail with "not started" and makes the next
        // Launch start a new daemon.
        Port = null;
        try { if (Process is { HasExited: false }) ProcessCompat.KillTree(Process); } catch { }
        try { Process?.Dispose(); } catch { }
        Process = null;
        try { if (_workDir != null && Directory.Exists(_workDir)) Directory.Delete(_workDir, recursive: true); } catch { }
        _workDir = null;
    }

    // ---------------- 陶瓦 HTTP 控制接口 ----------------
    private async Task<string> Api(string path, CancellationToken ct)
    {
        // Every control call needs a port from a successful Launch.
        if (Port is not { } port) throw new TerracottaException("陶瓦未启动");
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Each call gets 10 seconds on top of the caller's token.
        linked.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            using var resp = await Http.Client.GetAsync($"http://127.0.0.1:{port}{path}", linked.Token);
            var body = await resp.Content.ReadAsStringAsync(linked.Token);
            if (!resp.IsSuccessStatusCode)
            {
                // 加入房间时返回 400 表示房间码无效
                if (resp.StatusCode == HttpStatusCode.BadRequest && path.StartsWith("/state/guesting", StringComparison.Ordinal))
                    throw new TerracottaException("房间码无效或房间已关闭，请向房主确认邀请码");
                // Bodies longer than 160 characters, or containing '<' such as HTML pages, are
                // replaced by the reason phrase in the error.
                var hint = (body.Length > 160 || body.IndexOf("<", StringComparison.Ordinal) >= 0)
                    ? resp.ReasonPhrase
                    : body;
                throw new TerracottaException($"陶瓦接口 {path} 返回 {(int)resp.StatusCode}: {hint}");
            }
            return body;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the 10-second limit becomes the timeout error; when the caller's own token is
            // cancelled, the cancellation exception passes through unchanged.
            throw new TerracottaException("陶瓦响应超时");
        }
        catch (HttpRequestException ex)
        {
            // A connection failure resets the instance, so the next Launch starts a fresh daemon
            // instead of reusing a dead port.
            Invalidate();
            throw new TerracottaException("无法连接陶瓦服务（已重置，将自动重试）：" + ex.Message);
        }
    }

    public async Task<TerracottaState> GetState(CancellationToken ct)
    {
        var text = await Api("/state", ct);
        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        var profiles = new List<TerracottaProfile>();
        // Each profile field that is missing becomes "" and a JSON null becomes "", but a
        // non-string value makes GetString throw.
        if (root.TryGetProperty("profiles", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var p in arr.EnumerateArray())
            {
                profiles.Add(new TerracottaProfile(
                    p.TryGetProperty("machine_id", out var mid) ? mid.GetString() ?? "" : "",
                    p.TryGetProperty("name", out var nm) ? nm.GetString() ?? "" : "",
                    p.TryGetProperty("vendor", out var vd) ? vd.GetString() ?? "" : "",
                    p.TryGetProperty("kind", out var kd) ? kd.GetString() ?? "" : ""));
            }
        }
        // Get uses ToString, so a number or object under the key becomes its text, and a missing
        // key becomes the default.
        static string Get(JsonElement r, string k, string def = "") =>
            r.TryGetProperty(k, out var v) ? v.ToString() ?? def : def;
        // A missing index or type becomes -1, and type is stored as ExceptionType.
        return new TerracottaState(
            Get(root, "state"),
            root.TryGetProperty("index", out var idx) ? idx.GetInt64() : -1,
            Get(root, "room"),
            Get(root, "url"),
            Get(root, "difficulty"),
            root.TryGetProperty("type", out var t) ? t.GetInt32() : -1,
            profiles);
    }

    public async Task Host(string playerName, CancellationToken ct)
    {
        // The player name is URL-escaped and the response body is ignored; only failures matter.
        await Api($"/state/scanning?player={Uri.EscapeDataString(playerName)}", ct);
    }

    /// <summary>
    /// 归一房间码：粘贴常带换行/空格/整段日志，陶瓦只认标准 <c>U/XXXX-…</c>。
    /// </summary>
    public static string NormalizeRoomCode(string? raw)
    {
        // Example: " u/ab12-cd34-ef56-gh78\n" becomes "U/AB12-CD34-EF56-GH78". Without a match,
        // the uppercased, space-stripped input comes back, and Guest then rejects it.
        var s = (raw ?? "").Trim().ToUpperInvariant();
        s = s.Replace(" ", "").Replace("\r", "").Replace("\n", "");
        var m = System.Text.RegularExpressions.Regex.Match(s, @"U/[0-9A-Z]{4}(?:-[0-9A-Z]{4}){3}");
        return m.Success ? m.Value : s;
    }

    /// <summary>
    /// The pattern is anchored, so extra text around the code fails, unlike the search in
    /// NormalizeRoomCode.
    /// </summary>
    public static bool LooksLikeRoomCode(string code) =>
        System.Text.RegularExpressions.Regex.IsMatch(code, @"^U/[0-9A-Z]{4}(?:-[0-9A-Z]{4}){3}$");

    public async Task Guest(string room, string playerName, CancellationToken ct)
    {
        var norm = NormalizeRoomCode(room);
        // Checked locally so an obviously malformed code never reaches the daemon.
        if (!LooksLikeRoomCode(norm))
            throw new TerracottaException("房间码格式不正确，应为 U/XXXX-XXXX-XXXX-XXXX（可直接粘贴房主发来的邀请码）");

        await Api($"/state/guesting?room={Uri.EscapeDataString(norm)}&player={Uri.EscapeDataString(playerName)}", ct);
    }

    public async Task ResetToWaiting(CancellationToken ct)
    {
        await Api("/state/ide", ct);
    }

    public async Task Shutdown(CancellationToken ct)
    {
        // Asks the daemon to stop peacefully and waits 400 ms before the forced kill below; any
        // failure there is ignored.
        try { if (Port is not null) using (await Http.Client.GetAsync($"http://127.0.0.1:{Port}/panic?peaceful=true", ct)) { await Task.Delay(400, ct); } }
        catch { }
        try
        {
            if (Process is { } p)
            {
                try { if (!p.HasExited) ProcessCompat.KillTree(p); } catch { }
                try { p.WaitForExit(5000); } catch { }
                try { p.Dispose(); } catch { }
            }
        }
        catch { }
        // State and the work directory are cleared even if the stop request or the kill failed.
        Process = null;
        Port = null;
        try { if (_workDir != null && Directory.Exists(_workDir)) Directory.Delete(_workDir, recursive: true); } catch { }
        _workDir = null;
    }
}
