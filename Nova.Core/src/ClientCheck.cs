/*
 * Compares a game folder against a manifest and sorts entries into missing, changed and unexpected
 * lists. Run first scans the Data folder for files the manifest does not list, then visits each
 * manifest entry in order. MPQ archives are checked member by member, or hashed whole when any
 * member is unnamed. Other files are checked by size and then by a streamed SHA-256. An optional
 * cache, cleared when the root changes, keeps hash, size and write/creation ticks so quick runs
 * can skip rehashing, and quick runs with stopOnMismatch return at the first difference.
 */
using System.Security.Cryptography;

namespace Nova.Core;

public sealed record ClientCheckResult(
    string GameExecutable,
    List<string> Missing,
    List<string> Changed,
    List<string> Unexpected)
{
    /// <summary>
    /// The early-return checks in Run rely on this being true only while all three lists are empty.
    /// </summary>
    public bool IsClean => Missing.Count == 0 && Changed.Count == 0 && Unexpected.Count == 0;
}

/// <summary>
/// Written and Created hold UTC tick values that are later compared for exact equality. Verified is
/// false when the entry was recorded without hashing, and MpqContentsVerified is set only after an
/// archive's member check passes.
/// </summary>
public sealed record CheckedFile(
    string Sha256,
    long Size,
    long Written,
    long Created,
    bool Verified = true,
    bool MpqContentsVerified = false);

public sealed class ClientCheckCache
{
    public string Root { get; set; } = "";
    /// <summary>
    /// Keys are manifest paths compared case-insensitively, so two paths differing only in case
    /// share one entry.
    /// </summary>
    public Dictionary<string, CheckedFile> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public static class ClientCheck
{
    public static async Task<ClientCheckResult> Run(
        string root,
        Manifest manifest,
        IProgress<Status>? progress,
        CancellationToken ct,
        ClientCheckCache? cache = null,
        bool quick = false,
        PauseGate? pause = null,
        bool stopOnMismatch = true,
        bool verifySuspect = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        Format.Validate(manifest);
        // Normalizing before the comparison with cache.Root means a relative path or a trailing
        // separator for the same folder does not clear the cache.
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        SafePath.RejectLinks(root);
        if (quick)
        {
            // With a fresh cache, a quick run accepts each regular file whose size matches and
            // records its current times as an unverified entry.
            cache ??= new ClientCheckCache();
        }
        // A cache built for another folder is emptied and re-pointed, so no entry carries across
        // roots.
        if (cache is not null && !string.Equals(cache.Root, root, StringComparison.OrdinalIgnoreCase))
        {
            cache.Root = root;
            cache.Files.Clear();
        }

        // The list is index-aligned with manifest.Files, and the main loop reads it by the same
        // index.
        var paths = manifest.Files
            .Select(f => SafePath.Resolve(root, f.Path, internalPath: false))
            .ToList();
        var expected = manifest.Files
            .Select(f => f.Path)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var result = new ClientCheckResult(manifest.GameExecutable, [], [], []);

        // Ищем файлы сверх манифеста. Служебные папки и пользовательские файлы не трогаем.
        var dataDir = SafePath.Resolve(root, "Data", internalPath: false);
        if (Directory.Exists(dataDir))
        {
            foreach (var file in Updater.EnumerateFiles(dataDir))
            {
                ct.ThrowIfCancellationRequested();
                if (pause is not null)
                {
                    await pause.Wait(ct);
                }

                // Builds a root-relative path with forward slashes to match manifest paths, so a
                // file under root\Data\x.MPQ becomes "Data/x.MPQ".
                var rel = Path.GetRelativePath(root, file).Replace('\\', '/');
                if (!expected.Contains(rel))
                {
                    result.Unexpected.Add(rel);
                    if (quick && stopOnMismatch)
                    {
                        // Returning here happens before any manifest file is checked, so Missing
                        // and Changed are still empty.
                        return result;
                    }
                }
            }
        }

        // The total is the sum of manifest sizes rather than on-disk sizes, and missing or skipped
        // files still add their full manifest size, so counted ends at total.
        var total = manifest.Files.Sum(f => f.Full.Size);
        long counted = 0;
        int done = 0;
        void Report(long bytes) => progress?.Report(new Status(
            "РџСЂРѕРІРµСЂРєР° С„Р°Р№Р»РѕРІ РёРіСЂС‹", ClientDone: bytes, ClientTotal: total,
            Phase: UpdatePhase.Verifying, FilesChecked: done, FilesTotal: manifest.Files.Count));
        // Adds one file's size to the progress, reports it, and returns true when a quick
        // stop-on-mismatch run should return now.
        bool Advance(long size)
        {
            counted += size;
            done++;
            Report(counted);
            return quick && stopOnMismatch && !result.IsClean;
        }
        Report(0);

        // A single 1 MiB buffer is reused for every hashed file.
        var buffer = new byte[1 << 20];
        long lastReport = Environment.TickCount64;

        for (int i = 0; i < manifest.Files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            if (pause is not null)
            {
                await pause.Wait(ct);
            }

            var f = manifest.Files[i];
            var path = paths[i];
            var info = new FileInfo(path);
            if (!info.Exists)
            {
                result.Missing.Add(f.Path);
                // Drops the cache entry so the times of a file that no longer exists are not
                // reused if a file reappears at this path.
                cache?.Files.Remove(f.Path);
                if (Advance(f.Full.Size)) return result;
                continue;
            }

            // Архивы MPQ проверяются по содержимому; ранее проверенные с теми же размером
            // и временем пропускаются.
            if (f.Members is not null)
            {
                var writtenTicks = info.LastWriteTimeUtc.Ticks;
                var createdTicks = info.CreationTimeUtc.Ticks;
                // A skip requires an entry written by the archive branch below, with the same
                // manifest hash, length and both ticks. Any difference re-parses the archive.
                if (quick
                    && cache!.Files.TryGetValue(f.Path, out var quickCheck)
                    && quickCheck?.Verified == true
                    && quickCheck.MpqContentsVerified
                    && quickCheck.Sha256 == f.Full.Sha256
                    && quickCheck.Size == info.Length
                    && quickCheck.Written == writtenTicks
                    && quickCheck.Created == createdTicks)
                {
                    counted += f.Full.Size;
                    done++;
                    Report(counted);
                    continue;
                }
                bool changed;
                // Архив с безымянными элементами проверяется целиком по хешу.
                if (f.Members.Any(member => MpqArchive.IsUnnamed(member.Path)))
                {
                    // The length is compared first, so a size mismatch skips hashing altogether.
                    changed = info.Length != f.Full.Size
                        || await Format.Hash(path, ct, pause) != f.Full.Sha256;
                }
                else
                {
                    using var archive = MpqArchive.Open(path);
                    changed = (await archive.FindChanges(f.Members, ct, pause)).Count > 0;
                }
                if (changed)
                {
                    result.Changed.Add(f.Path);
                    cache?.Files.Remove(f.Path);
                }
                else
                {
                    // Nothing is stored when cache is null, because the assignment is
                    // null-conditional.
                    cache?.Files[f.Path] = new CheckedFile(
                        f.Full.Sha256,
                        info.Length,
                        writtenTicks,
                        createdTicks,
                        Verified: true,
                        MpqContentsVerified: true);
                }
                if (Advance(f.Full.Size)) return result;
                continue;
            }

            if (info.Length != f.Full.Size)
            {
                result.Changed.Add(f.Path);
                cache?.Files.Remove(f.Path);
                if (Advance(f.Full.Size)) return result;
                continue;
            }

            var written = info.LastWriteTimeUtc.Ticks;
            var created = info.CreationTimeUtc.Ticks;
            string actual;
            if (quick)
            {
                // Полная проверка после успешного обновления/проверки закрепляет текущие
                // хеш + размер + время для обычных файлов. MPQ оставляет отдельную проверку
                // разбора.
                bool suspect = false;
                // An entry counts only if its hash passes Format.IsHash. The file is suspect if
                // the manifest hash, length, write ticks or creation ticks differ from that entry.
                if (cache!.Files.TryGetValue(f.Path, out var cachedFile)
                    && cachedFile?.Sha256 is not null
                    && Format.IsHash(cachedFile.Sha256))
                {
                    suspect = cachedFile.Sha256 != f.Full.Sha256
                        || cachedFile.Size != info.Length
                        || cachedFile.Written != written
                        || cachedFile.Created != created;
                }
                else
                {
                    // With no usable entry, the current state is recorded as unverified and the
                    // file passes this run without hashing.
                    cache.Files[f.Path] = new CheckedFile(
                        f.Full.Sha256,
                        info.Length,
                        written,
                        created,
                        Verified: false,
                        MpqContentsVerified: false);
                }
                // If the file is suspect and verifySuspect is false, it is listed as changed
                // without being read. If verifySuspect is true, it falls through to a full hash.
                // For example, differing write ticks produce Changed in the first case and a
                // rehash in the second.
                if (!suspect || !verifySuspect)
                {
                    if (suspect)
                    {
                        result.Changed.Add(f.Path);
                    }
                    counted += f.Full.Size;
                    done++;
                    Report(counted);
                    if (quick && stopOnMismatch && !result.IsClean) return result;
                    continue;
                }
            }

            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var stream = new FileStream(
                             path,
                             FileMode.Open,
                             FileAccess.Read,
                             FileShare.Read,
                             buffer.Length,
                             FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                long fileCounted = 0;
                int read;
                while ((read = await stream.ReadAsync(buffer, ct)) > 0)
                {
                    if (pause is not null)
                    {
                        await pause.Wait(ct);
                    }
                    hash.AppendData(buffer, 0, read);
                    fileCounted += read;
                    // Progress is reported at most once per 150 ms. Math.Min keeps a file longer
                    // than its manifest size from pushing progress past that size.
                    if (Environment.TickCount64 - lastReport >= 150)
                    {
                        Report(counted + Math.Min(fileCounted, f.Full.Size));
                        lastReport = Environment.TickCount64;
                    }
                }
                actual = Convert.ToHexStringLower(hash.GetHashAndReset());
                // Both the byte count and the digest must match, so a file that changed length
                // during reading is caught even if its starting length matched.
                if (fileCounted != f.Full.Size || actual != f.Full.Sha256)
                {
                    result.Changed.Add(f.Path);
                }
                // Refresh re-reads the file's metadata, so an entry is stored only if the file
                // kept its length and times throughout hashing. The stored hash is the actual one
                // even on a mismatch, which makes a later quick run mark the file as suspect.
                info.Refresh();
                if (cache is not null
                    && info.Exists
                    && info.Length == fileCounted
                    && info.LastWriteTimeUtc.Ticks == written
                    && info.CreationTimeUtc.Ticks == created)
                {
                    cache.Files[f.Path] = new CheckedFile(
                        actual,
                        fileCounted,
                        written,
                        created,
                        Verified: true,
                        MpqContentsVerified: false);
                }
                else
                {
                    cache?.Files.Remove(f.Path);
                }
            }

            counted += f.Full.Size;
            done++;
            Report(counted);
            // После первого же несовпадения быстрая проверка завершается.
            if (quick && stopOnMismatch && !result.IsClean) return result;
        }

        // Checks once more so a cancellation that arrives after the last file still throws rather
        // than returning a result.
        ct.ThrowIfCancellationRequested();
        return result;
    }
}
