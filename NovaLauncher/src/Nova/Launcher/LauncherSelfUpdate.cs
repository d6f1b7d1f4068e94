/*
 * Checks signed release manifests from the configured HTTPS origins, downloads a newer launcher
 * build into a staging folder beside the running executable and hands control to that staged copy.
 * Check fetches a manifest, verifies it against the embedded public key, asks the caller to
 * confirm, downloads the file named by its hash, saves the signed manifest next to it and starts
 * the staged executable with the parent's process id. Apply runs inside that staged copy: it
 * re-verifies the saved manifest and its own revision, name, size and hash, waits for the parent
 * to exit, then replaces the main executable and relaunches it.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Nova.Core;

namespace Nova.Launcher;

static class LauncherSelfUpdate
{
    /// <summary>
    /// Single throws if the metadata entry is missing or duplicated, and long.Parse throws if it is
    /// not numeric; this is the value compared with the signed revision.
    /// </summary>
    public static long Revision => long.Parse(typeof(LauncherSelfUpdate).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "LauncherRevision").Value!);
    public static string Version => typeof(LauncherSelfUpdate).Assembly.GetName().Version!.ToString(3);
    /// <summary>
    /// Read from the embedded resource on every access; a missing resource fails here rather than
    /// returning an empty key.
    /// </summary>
    static string PublicKey
    {
        get
        {
            using var stream = typeof(LauncherSelfUpdate).Assembly.GetManifestResourceStream("Nova.LauncherUpdate.PublicKey")!;
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
    }
    /// <summary>
    /// Redirects are off so every request stays on a validated origin; the timeout is infinite
    /// because deadlines come from cancellation tokens instead.
    /// </summary>
    static HttpClient Client() => new(new HttpClientHandler
    {
        AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.None
    }) { Timeout = Timeout.InfiniteTimeSpan };
    static Uri Origin(string value)
    {
        var uri = new Uri(value.EndsWith('/') ? value : value + "/");
        // Origin is called outside the retry loop, so a bad URL in the configuration throws out of
        // Check instead of falling through to the next origin.
        if (uri.Scheme != "https" || uri.UserInfo != "" || uri.Query != "" || uri.Fragment != "") throw new IOException("Для обновления лаунчера нужен HTTPS.");
        return uri;
    }
    /// <summary>
    /// Returns true only after the staged updater process has started, meaning the caller should
    /// exit; every other outcome returns false.
    /// </summary>
    public static async Task<bool> Check(Func<LauncherRelease, bool> confirm, Action<string, double?> status, Func<bool> canRestart, CancellationToken ct)
    {
        string executable = Environment.ProcessPath ?? "";
        // Only a process whose executable is named NovaLauncher.exe updates itself; any other host
        // returns false.
        if (!Path.GetFileName(executable).Equals("NovaLauncher.exe", StringComparison.OrdinalIgnoreCase)) return false;
        using var config = JsonDocument.Parse(BundledConfiguration.Read());
        var origins = new List<Uri> { Origin(config.RootElement.GetProperty("UpdateUrl").GetString()!) };
        if (config.RootElement.TryGetProperty("FallbackUrl", out var fallback) && fallback.ValueKind == JsonValueKind.String)
            origins.Add(Origin(fallback.GetString()!));
        string manifestPath = Environment.Is64BitProcess ? "launcher/release.json" : "launcher/x86/release.json";
        long? approvedRevision = null;
        bool downloadStarted = false;
        // Distinct drops a fallback equal to the primary; origins are tried in order and a caught
        // failure moves on to the next one.
        foreach (var origin in origins.Distinct())
        {
            try
            {
                using var http = Client();
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The 8-second deadline covers only the manifest fetch; the download below uses ct
                // alone.
                timeout.CancelAfter(TimeSpan.FromSeconds(8));
                using var response = await http.GetAsync(new Uri(origin, manifestPath), HttpCompletionOption.ResponseHeadersRead, timeout.Token);
                response.EnsureSuccessStatusCode();
                await using var input = await response.Content.ReadAsStreamAsync(timeout.Token);
                using var buffer = new MemoryStream();
                var chunk = new byte[4096]; int count;
                while ((count = await input.ReadAsync(chunk, timeout.Token)) > 0)
                {
                    // The size is checked before writing, so the buffer never exceeds 65536 bytes.
                    if (buffer.Length + count > 65536) throw new IOException("Описание слишком большое.");
                    buffer.Write(chunk, 0, count);
                }
                var signed = buffer.ToArray();
                var release = LauncherReleaseFormat.Verify(signed, PublicKey);
                // A manifest that is not newer ends the check at once, without consulting the
                // fallback.
                if (release.Revision <= Revision) return false;
                ct.ThrowIfCancellationRequested();
                // After a failed first origin, the fallback offering the same revision is not
                // confirmed again; a different revision prompts again.
                if (approvedRevision != release.Revision)
                {
                    if (!confirm(release)) return false;
                    approvedRevision = release.Revision;
                }
                downloadStarted = true;
                status("Скачивание обновления лаунчера…", 0);
                string root = Path.GetDirectoryName(executable)!;
                string stage = SafePath.Resolve(root, ".nova-launcher-update/" + release.Full.Sha256 + ".exe");
                Directory.CreateDirectory(Path.GetDirectoryName(stage)!);
                // FileShare.None makes a second concurrent update fail with IOException here until
                // this method returns and disposes the lock.
                using var updateLock = new FileStream(
                    SafePath.Resolve(root, ".nova-launcher-update/update.lock"),
                    FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                var progress = new Progress<Status>(s =>
                {
                    // Progress callbacks can arrive after the download ends; the flag suppresses
                    // them once it is reset.
                    if (!downloadStarted || s.Total <= 0) return;
                    double percent = Math.Clamp(s.Done * 100.0 / s.Total, 0, 100);
                    status($"Скачивание обновления лаунчера… {percent:0}%", percent);
                });
                await new Downloader(http, origin, progress).Fetch(release.Full, stage, ct);
                // Apply reads this saved manifest from the path with the .json extension to
                // re-verify the staged file.
                await File.WriteAllBytesAsync(Path.ChangeExtension(stage, ".json"), signed, ct);
                ct.ThrowIfCancellationRequested();
                downloadStarted = false;
                // When a restart is not allowed, the staged file stays in place and false is
                // returned.
                if (!canRestart())
                {
                    status("Обновление скачано. Закройте игру или дождитесь её обновления, затем перезапустите лаунчер.", null);
                    return false;
                }
                status("Установка обновления лаунчера…", null);
                using var updater = Process.Start(new ProcessStartInfo(stage)
                {
                    UseShellExecute = false, WorkingDirectory = root,
                    ArgumentList = { "--apply-launcher-update", Environment.ProcessId.ToString() }
                }) ?? throw new IOException("Не удалось запустить обновление.");
                return true;
            }
            catch (Exception error) when (error is HttpRequestException or IOException
                or OperationCanceledException or CryptographicException or JsonException or FormatException)
            {
                // Only caller cancellation is rethrown; the 8-second timeout or other listed
                // failures continue with the next origin.
                if (ct.IsCancellationRequested) throw;
            }
        }
        // The failure message appears only if the user had approved an update.
        if (approvedRevision is not null)
        {
            downloadStarted = false;
            status("Не удалось обновить лаунчер. Попробуйте перезапустить его.", null);
        }
        return false;
    }

    public static async Task Apply(int parentId)
    {
        string self = Path.GetFullPath(Environment.ProcessPath ?? throw new IOException("Нет пути к обновлению."));
        string stage = Path.GetDirectoryName(self)!;
        // The helper must run from inside the staging folder, whose parent is treated as the
        // install root.
        if (Path.GetFileName(stage) != ".nova-launcher-update") throw new IOException("Недопустимая папка обновления.");
        string root = Path.GetDirectoryName(stage)!;
        string target = SafePath.Resolve(root, "NovaLauncher.exe");
        SafePath.RejectLinks(self);
        var manifestBytes = await File.ReadAllBytesAsync(Path.ChangeExtension(self, ".json"));
        var release = LauncherReleaseFormat.Verify(manifestBytes, PublicKey);
        // The helper runs from the staged file, so its own Revision must equal the signed one,
        // and its name and size must match the signed hash and size.
        bool rejected = release.Revision != Revision || !Path.GetFileNameWithoutExtension(self).Equals(release.Full.Sha256, StringComparison.Ordinal) || new FileInfo(self).Length != release.Full.Size;
        // The hash is computed only when the cheaper checks have passed.
        if (!rejected) rejected = await Format.Hash(self) != release.Full.Sha256;
        if (rejected) throw new IOException("Обновление лаунчера не прошло проверку.");

        // If the parent is still running after 45 seconds, the cancellation exception propagates
        // and nothing is replaced.
        using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(45));
        try
        {
            using var parent = Process.GetProcessById(parentId);
            // A process with that id whose main module is not the target launcher is rejected
            // instead of being waited on.
            if (!string.Equals(parent.MainModule?.FileName, target, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Не найден исходный лаунчер.");
            await parent.WaitForExitAsync(limit.Token);
        }
        catch (ArgumentException) { }
        // The expected hash is passed along so the replacement can be checked against the signed
        // value.
        await LauncherInstaller.Replace(self, target, release.Full.Sha256);
        using var process = Process.Start(new ProcessStartInfo(target) { UseShellExecute = false, WorkingDirectory = root })
            ?? throw new IOException("Не удалось перезапустить лаунчер.");
    }
}
