/*
 * Computes lowercase hex SHA1 digests of files and extracts `.dll` entries from a jar (zip)
 * archive into a flat folder. `Sha1FastAsync` picks between the streaming `Sha1Async` and a
 * whole-file read on the thread pool, depending on file size.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace NovaLauncher.Services
{
    public static class FileUtil
    {
        /// <summary>SHA1 流式计算。必须 `await` 返回值，否则读文件会在函数返回后继续。</summary>
        public static async Task<string> Sha1Async(string path, CancellationToken ct = default)
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var sha = SHA1.Create();
            // The stream is read in chunks, so memory use stays flat however large the file is.
            var hash = await sha.ComputeHashAsync(fs, ct);
            return HexCompat.ToHexString(hash).ToLowerInvariant();
        }

        /// <summary>大文件仍用流式 SHA1；小文件走后台线程池避免异步状态机开销。</summary>
        public static async Task<string> Sha1FastAsync(string path, CancellationToken ct = default)
        {
            var fi = new FileInfo(path);
            // `64L << 20` is 64 MiB. A 100 MiB file takes the streaming path, while a 10 MiB file
            // is read whole into memory.
            if (fi.Length > 64L << 20)
                return await Sha1Async(path, ct);
            return await Task.Run(() =>
            {
                using var sha = SHA1.Create();
                var bytes = File.ReadAllBytes(path);
                return HexCompat.ToHexString(sha.ComputeHash(bytes)).ToLowerInvariant();
            }, ct);
        }

        /// <summary>
        /// Every matching entry is written straight into `targetDir` and any existing file is
        /// overwritten.
        /// </summary>
        public static void ExtractNatives(string jarPath, string targetDir,
            string? pattern = null)
        {
            using var zip = ZipFile.OpenRead(jarPath);
            Directory.CreateDirectory(targetDir);
            foreach (var entry in zip.Entries)
            {
                var name = entry.FullName;
                if (!name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) continue;
                if (name.Contains("META-INF", StringComparison.OrdinalIgnoreCase)) continue;
                if (pattern != null)
                {
                    // The glob becomes an unanchored regex, so `lwjgl*.dll` turns into
                    // `lwjgl.*\.dll`. It matches anywhere in the full entry path, including its
                    // folders.
                    var rx = new Regex(pattern.Replace(".", "\\.").Replace("*", ".*"));
                    if (!rx.IsMatch(name)) continue;
                }
                // Folder parts of the entry path are dropped, so a later entry with the same file
                // name replaces an earlier one.
                var outPath = Path.Combine(targetDir, Path.GetFileName(name));
                using var es = entry.Open();
                using var fs = File.Create(outPath);
                es.CopyTo(fs);
            }
        }
    }
}
