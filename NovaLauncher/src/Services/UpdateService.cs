/*
 * Finds, downloads and installs newer releases of the running launcher. CheckAsync asks the update
 * site on each port in turn for the artifact matching CurrentPlatform, which combines the install
 * form (cached in _installed) with CPU architecture, and returns the first usable answer. IsNewer
 * compares its version with the running exe's FileVersion. PrepareAsync streams the file to a
 * temporary path, renames it and checks SHA1. ApplyUpdate writes a PowerShell script that waits
 * for this process to exit, swaps the exe or runs the setup silently, then relaunches. Calls are
 * meant to go check, compare, prepare, apply.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace NovaLauncher.Services;

/// <summary>
/// FileUrl is absolute, made from the answering port plus the server's relative url; Installer is
/// true when the platform contains "-setup"; an empty Sha1 skips verification in PrepareAsync.
/// </summary>
public record UpdateInfo(bool Ok, string Version, string FileUrl, long Size, string Sha1, string Platform, bool Installer);

/// <summary>
/// 软件新版检测与自更新：按本机形态（便携版 / 安装版，x64 / ARM64）向更新站点
/// 取最新发布文件，逐端口轮询，首个可用源生效；没有 version / url 视作无新版。
/// 下载后校验 SHA1，再用 PowerShell 脚本替换 exe 或静默安装并重新拉起。
/// </summary>
public static class UpdateService
{
    /// <summary>
    /// Tried in this order; the first port returning a usable artifact wins.
    /// </summary>
    private static readonly string[] SitePorts = { "8443", "3333", "2053" };

    /// <summary>
    /// Stays null until IsInstalled first calls DetectInstalled; after that the result is reused
    /// for the rest of the process.
    /// </summary>
    private static bool? _installed;

    /// <summary>
    /// 本机是否为安装版：先看进程所在目录是否有卸载程序，
    /// 再退回卸载注册表项上的 InstallLocation。
    /// </summary>
    public static bool IsInstalled
    {
        get
        {
            if (_installed is { } cached) return cached;
            bool installed = DetectInstalled();
            _installed = installed;
            return installed;
        }
    }

    /// <summary>当前本机应取的资产平台名（随安装形态 + CPU 架构）。</summary>
    public static string CurrentPlatform
    {
        get
        {
            bool arm = IsArm64();
            // Any non-ARM64 architecture uses the x64 names, e.g. an installed ARM64 copy asks for
            // "windows-arm64-setup" and a portable x64 copy for "windows-portable".
            if (IsInstalled) return arm ? "windows-arm64-setup" : "windows-setup";
            return arm ? "windows-arm64" : "windows-portable";
        }
    }

    public static async Task<UpdateInfo?> CheckAsync(CancellationToken ct = default)
    {
        var platform = CurrentPlatform;
        foreach (var port in SitePorts)
        {
            // CheckOnPort turns every failure into null, so a dead port just moves on; null
            // overall means no port gave a usable artifact.
            var info = await CheckOnPort(port, platform, ct);
            if (info != null) return info;
        }
        return null;
    }

    private static async Task<UpdateInfo?> CheckOnPort(string port, string platform, CancellationToken ct)
    {
        try
        {
            // A fresh client with an 8-second timeout limits how long each unreachable port can
            // stall the check.
            using var c = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            var raw = await c.GetStringAsync(
                $"https://updates.launcher-site.example:{port}/api/latest?platform={Uri.EscapeDataString(platform)}", ct);
            using var doc = JsonDocument.Parse(raw);
            // A missing artifact property throws and is caught as null; an absent or false
            // available flag also means no update.
            var art = doc.RootElement.GetProperty("artifact");
            if (!art.TryGetProperty("available", out var avail) || !avail.GetBoolean()) return null;

            // version is required, since GetProperty throws if it is absent; url, size and sha1
            // default to empty or 0, and an empty version or url still yields null.
            var version = art.GetProperty("version").GetString() ?? "";
            var url = art.TryGetProperty("url", out var u) ? u.GetString() ?? "" : "";
            long size = art.TryGetProperty("size", out var sz) ? sz.GetInt64() : 0;
            var sha1 = art.TryGetProperty("sha1", out var h) ? h.GetString() ?? "" : "";
            if (version.IsNullOrEmpty() || url.IsNullOrEmpty()) return null;
            // The relative url is appended to the same host and port that answered, so the
            // download comes from the source that was checked.
            return new UpdateInfo(true, version, $"https://updates.launcher-site.example:{port}" + url, size, sha1, platform,
                platform.IndexOf("-setup", StringComparison.OrdinalIgnoreCase) >= 0);
        }
        catch { return null; }
    }

    private static bool IsArm64()
    {
        var arch = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? "";
        return arch.Equals("ARM64", StringComparison.OrdinalIgnoreCase);
    }

    private static bool DetectInstalled()
    {
        try
        {
            var exe = EnvCompat.ProcessPath;
            var dir = exe.IsNullOrEmpty() ? "" : Path.GetDirectoryName(exe) ?? "";
            // Any unins*.exe beside the running exe marks an installed copy; I/O errors fall
            // through to the registry check.
            if (!dir.IsNullOrEmpty() && Directory.Exists(dir) &&
                Directory.EnumerateFiles(dir, "unins*.exe", SearchOption.TopDirectoryOnly).Any())
                return true;
        }
        catch { }
        // The per-user hive is checked before the machine hive; an uninstall key with a non-empty
        // InstallLocation counts as installed, and errors on either hive are ignored.
        foreach (var root in new[] { Microsoft.Win32.Registry.CurrentUser, Microsoft.Win32.Registry.LocalMachine })
        {
            try
            {
                using var k = root.OpenSubKey(
                    "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{7A2E9C4B-1F3D-4B6A-9E21-5C8D0B7F4A13}_is1");
                if (k?.GetValue("InstallLocation") is string loc && !loc.IsNullOrEmpty())
                    return true;
            }
            catch { }
        }
        return false;
    }

    /// <summary>本机可执行文件的 FileVersion；取不到时返回空串。</summary>
    private static string CurrentVersion()
    {
        try
        {
            var exe = EnvCompat.ProcessPath;
            if (exe.IsNullOrEmpty()) return "";
            return System.Diagnostics.FileVersionInfo.GetVersionInfo(exe).FileVersion ?? "";
        }
        catch { return ""; }
    }

    /// <summary>仅当资产版本数值大于本机当前运行版本时视为有新版可下载。</summary>
    public static bool IsNewer(UpdateInfo info)
    {
        var cur = (CurrentVersion() ?? "").Trim();
        var latest = (info.Version ?? "").Trim();
        // If either version is unknown the answer is false, so nothing is offered when the running
        // exe has no FileVersion.
        if (cur.IsNullOrEmpty() || latest.IsNullOrEmpty()) return false;
        if (!TryParseLoose(latest, out var l) || !TryParseLoose(cur, out var c)) return false;
        return l > c;
    }

    /// <summary>解析如 25.11.24.1 / v1.2.3-beta / V1.2.3+abc，剥掉版本语义后缀。</summary>
    private static bool TryParseLoose(string raw, out Version version)
    {
        version = new Version(0, 0);
        // Strips a leading v/V and cuts at the first '-', '+' or space, e.g. "v1.2.3-beta" becomes
        // "1.2.3"; a cut at index 0 is skipped.
        var t = raw.Trim().TrimStart('v', 'V');
        int cut = t.IndexOfAny(new[] { '-', '+', ' ' });
        if (cut > 0) t = t.Substring(0, cut);
        // Version.TryParse needs two to four numeric parts, so a bare "25" fails and version stays
        // 0.0.
        if (Version.TryParse(t, out var v))
        {
            version = v;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Below 1 MiB the size shows in KB, otherwise in MB with at most one decimal, e.g. 1572864
    /// gives "1.5MB".
    /// </summary>
    private static string Fmt(long n)
        => n < 1048576 ? $"{n / 1024.0:0.#}KB" : $"{n / 1048576.0:0.#}MB";

    /// <summary>把更新包下到临时目录；支持取消，失败后删掉残包。</summary>
    public static async Task<(bool ok, string path, string error)> PrepareAsync(
        UpdateInfo info, Action<double, string>? onProgress = null, CancellationToken ct = default)
    {
        // The download first goes to a sibling .nx-download file and gets this name only after it
        // is fully received.
        var dst = Path.Combine(Path.GetTempPath(), "NovaUpdate",
            info.Installer ? "NovaLauncher-setup.new.exe" : "NovaLauncher.new.exe");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            using var c = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
            // ResponseHeadersRead lets the body stream in 512 KiB chunks rather than be buffered
            // whole; a non-success status throws into the catch below.
            using var resp = await c.GetAsync(info.FileUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();
            using var src = await resp.Content.ReadAsStreamAsync(ct);
            // Without a Content-Length, total is 0 and no progress is reported, but the download
            // still runs.
            long total = resp.Content.Headers.ContentLength ?? 0;
            using var fs = new FileStream(dst + ".nx-download", FileMode.Create, FileAccess.Write,
                FileShare.None, 512 * 1024);
            var buf = new byte[512 * 1024];
            long done = 0;
            int n;
            while ((n = await src.ReadAsync(buf, 0, buf.Length, ct)) > 0)
            {
                await fs.WriteAsync(buf, 0, n, ct);
                done += n;
                // Progress is a 0–1 fraction plus the formatted count, e.g. 2 MiB of 4 MiB reports
                // 0.5 and "2MB".
                if (total > 0) onProgress?.Invoke((double)done / total, Fmt(done));
            }
        }
        catch (Exception ex)
        {
            // On failure or cancellation the file stream is already closed, so the partial file
            // can be deleted before the message is returned.
            try { if (File.Exists(dst + ".nx-download")) File.Delete(dst + ".nx-download"); } catch { }
            return (false, "", ex.Message);
        }
        try
        {
            // Overwriting replaces any earlier file of the same name left in the NovaUpdate
            // folder.
            FileCompat.Move(dst + ".nx-download", dst, true);
            if (info.Sha1.IsNullOrEmpty()) return (true, dst, "");
            // Hashing ignores ct, so a cancel after the download has finished does not interrupt
            // verification.
            var got = await FileUtil.Sha1FastAsync(dst, CancellationToken.None);
            // The computed hash must equal the server's string exactly; on mismatch the file is
            // deleted and a user-facing error returned.
            if (got != info.Sha1)
            {
                try { File.Delete(dst); } catch { }
                return (false, "", "下载文件哈希不匹配，已放弃安装");
            }
            return (true, dst, "");
        }
        catch (Exception ex)
        {
            return (false, "", ex.Message);
        }
    }

    /// <summary>
    /// Returns true as soon as the script is written and started, which does not mean the
    /// replacement succeeded.
    /// </summary>
    public static bool ApplyUpdate(UpdateInfo info, string newFilePath)
        => info.Installer ? ApplyInstaller(newFilePath) : ApplyPortable(newFilePath);

    /// <summary>单 exe（便携档）：备份 .old → 覆盖 → 拉起 → 自删。</summary>
    private static bool ApplyPortable(string newExePath)
    {
        // Doubling single quotes keeps the paths valid inside the single-quoted PowerShell
        // literals below.
        static string Q(string p) => p.Replace("'", "''");
        try
        {
            var current = EnvCompat.ProcessPath;
            if (current.IsNullOrEmpty() || !File.Exists(newExePath)) return false;
            var backup = current + ".old";
            var script = NewScriptPath();
            // Waits up to 90 s for this process to exit, pauses 0.6 s, copies with errors stopping
            // into a catch that restores .old, deletes the download only on success, relaunches
            // either way, then deletes itself.
            var ps = "$ErrorActionPreference = 'Stop'\r\n"
                   + $"try {{ Wait-Process -Id {Environment.ProcessId} -Timeout 90 }} catch {{}}\r\n"
                   + "Start-Sleep -Milliseconds 600\r\n$ok = $false\r\ntry {\r\n"
                   + $"  Copy-Item -LiteralPath '{Q(current)}' -Destination '{Q(backup)}' -Force\r\n"
                   + $"  Copy-Item -LiteralPath '{Q(newExePath)}' -Destination '{Q(current)}' -Force\r\n"
                   + "  $ok = $true\r\n} catch {\r\n"
                   + $"  if (Test-Path -LiteralPath '{Q(backup)}') {{ Copy-Item -LiteralPath '{Q(backup)}' -Destination '{Q(current)}' -Force }}\r\n"
                   + "}\r\n"
                   + "if ($ok) { Remove-Item -LiteralPath '" + Q(newExePath) + "' -Force -ErrorAction SilentlyContinue }\r\n"
                   + $"Start-Process -FilePath '{Q(current)}'\r\n"
                   + "Remove-Item -LiteralPath $PSCommandPath -Force -ErrorAction SilentlyContinue\r\n";
            // UTF-8 with a byte-order mark lets Windows PowerShell read non-ASCII paths in the
            // script correctly.
            File.WriteAllText(script, ps, new System.Text.UTF8Encoding(true));
            // The script waits for this process id before touching files, so the caller should
            // exit after a true return.
            StartScript(script);
            return true;
        }
        catch { return false; }
    }

    /// <summary>安装器形态：等本进程退出 → 静默安装覆盖 → 拉起 → 自删。</summary>
    private static bool ApplyInstaller(string setupPath)
    {
        static string Q(string p) => p.Replace("'", "''");
        try
        {
            var current = EnvCompat.ProcessPath;
            if (current.IsNullOrEmpty() || !File.Exists(setupPath)) return false;
            var script = NewScriptPath();
            // Errors are silenced; the installer runs with silent, no-message-box,
            // close-applications and no-restart switches under -Wait, so relaunch follows its
            // completion.
            var ps = "$ErrorActionPreference = 'SilentlyContinue'\r\n"
                   + $"try {{ Wait-Process -Id {Environment.ProcessId} -Timeout 90 }} catch {{}}\r\n"
                   + "Start-Sleep -Milliseconds 600\r\n"
                   + $"$p = Start-Process -FilePath '{Q(setupPath)}' -ArgumentList '/SILENT','/SUPPRESSMSGBOXES','/CLOSEAPPLICATIONS','/NORESTART' -Wait -PassThru\r\n"
                   + $"Start-Process -FilePath '{Q(current)}'\r\n"
                   + "Remove-Item -LiteralPath $PSCommandPath -Force\r\n";
            File.WriteAllText(script, ps, new System.Text.UTF8Encoding(true));
            StartScript(script);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Names vary with the tick count modulo 100000, e.g. nova-update-12345.ps1 in the temp folder.
    /// </summary>
    private static string NewScriptPath()
        => Path.Combine(Path.GetTempPath(),
            "nova-update-" + (EnvCompat.TickCount64 % 100000).ToString() + ".ps1");

    /// <summary>
    /// Starts a hidden PowerShell with no profile and a process-only execution policy bypass so
    /// local policy does not block the script; the process is not awaited.
    /// </summary>
    private static void StartScript(string scriptPath)
        => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{scriptPath}\"",
            CreateNoWindow = true, UseShellExecute = false,
        });
}
