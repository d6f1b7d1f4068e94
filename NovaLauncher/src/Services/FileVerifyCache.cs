/*
 * Caches SHA1 results per file, keyed by full path and checked against file size and last-write
 * time, so unchanged files skip rehashing. The cache loads lazily from a JSON file in the app data
 * folder on first use and is shared under one lock. `VerifyAsync` marks it dirty when it adds
 * entries, and `Save` must be called to persist them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace NovaLauncher.Services
{
    /// <summary>
    /// 启动前校验用 SHA1 缓存：大库文件（如 forge 的 slf4j 18MB）若文件没变（大小+修改时间相同），
    /// 就直接认定为有效，避免每次启动重算几百 MB。
    /// </summary>
    public static class FileVerifyCache
    {
        /// <summary>
        /// `Sync` guards both `_cache` and `_dirty`. `_dirty` records that there are unsaved
        /// entries.
        /// </summary>
        private static readonly object Sync = new();
        private static Dictionary<string, Entry>? _cache;
        private static bool _dirty;

        public sealed class Entry
        {
            public long Size { get; set; }
            public long Ticks { get; set; }
            public string Sha1 { get; set; } = "";
        }

        private static string CachePath => Path.Combine(SettingsService.AppDataDir, "verify-cache.json");

        /// <summary>
        /// Callers must hold `Sync`. A missing, unreadable or corrupt cache file gives an empty
        /// cache instead of an error.
        /// </summary>
        private static Dictionary<string, Entry> Cache
        {
            get
            {
                if (_cache != null) return _cache;
                try
                {
                    _cache = File.Exists(CachePath)
                        ? JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(CachePath)) ?? new()
                        : new();
                }
                catch
                {
                    _cache = new();
                }
                return _cache;
            }
        }

        /// <summary>校验文件是否存在且 SHA1 匹配。未给 SHA1 时直接视为有效。</summary>
        public static async Task<bool> VerifyAsync(string path, string? expectedSha1, CancellationToken ct = default)
        {
            // This check runs before the existence check, so a missing file still passes when no
            // hash is expected.
            if (expectedSha1.IsNullOrEmpty())
                return true; // 没有校验值时，不重算 SHA1；原版资源仍会单独校验存在性。

            FileInfo fi;
            try { fi = new FileInfo(path); if (!fi.Exists) return false; }
            catch { return false; }

            // The key is lowercased, so paths that differ only in letter case share one entry.
            string key = fi.FullName.ToLowerInvariant();
            lock (Sync)
            {
                if (Cache.TryGetValue(key, out var e))
                {
                    // A hit needs both size and tick count to match. If the file was touched since
                    // it was cached, the code falls through and rehashes.
                    if (e.Size == fi.Length && e.Ticks == fi.LastWriteTimeUtc.Ticks)
                    {
                        return string.Equals(e.Sha1, expectedSha1, StringComparison.OrdinalIgnoreCase);
                    }
                }
            }

            // 不匹配则算 SHA1
            var actual = await FileUtil.Sha1FastAsync(path, ct);
            // The hash runs outside the lock because C# forbids `await` inside `lock`. The new
            // entry is stored even on a mismatch, using the size and timestamp read before
            // hashing.
            lock (Sync)
            {
                Cache[key] = new Entry
                {
                    Size = fi.Length,
                    Ticks = fi.LastWriteTimeUtc.Ticks,
                    Sha1 = actual,
                };
                _dirty = true;
            }
            return string.Equals(actual, expectedSha1, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes to a temp file and then moves it over the cache file, so a crash mid-write leaves
        /// the old file intact. On failure `_dirty` stays set, so a later call retries.
        /// </summary>
        public static void Save()
        {
            lock (Sync)
            {
                if (!_dirty || _cache == null) return;
                try
                {
                    Directory.CreateDirectory(SettingsService.AppDataDir);
                    var tmp = CachePath + ".tmp";
                    File.WriteAllText(tmp, JsonSerializer.Serialize(_cache));
                    FileCompat.Move(tmp, CachePath, overwrite: true);
                    _dirty = false;
                }
                catch { }
            }
        }
    }
}
