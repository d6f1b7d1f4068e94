/*
 * Downloads one file by splitting it into byte ranges fetched in parallel from several mirrors.
 * TryDownloadAsync first probes every candidate URL with a one-byte Range GET, and keeps only the
 * mirrors that answer 206 and agree on the total length. It then sizes the chunks, preallocates
 * the temp file and runs workers that call FetchChunk for their chunks. FetchChunk writes each
 * chunk by offset through one shared file handle. The temp file is moved to the target only when
 * every chunk reports success; otherwise false tells the caller to fall back to a single stream.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;

namespace NovaLauncher.Services;

/// <summary>
/// 分块并发的资源下载器：
/// - 先用 1 字节 Range 探测镜像是否支持 Range，并拿到完整长度
/// - 大文件（>= 4 MB）：按分块长度切片，最多 8 个 worker 并发拉取
/// - 小文件或无可用镜像：返回 false，由调用方走单流下载
/// </summary>
public static class ChunkedDownloader
{
    /// <summary>大文件门槛（小于 4 MB 的文件不值得 worker 挂载开销）</summary>
    private const long Threshold  = 4L * 1024 * 1024;
    private const long MinChunk   = 1024 * 1024;        // 每块下限 1 MB
    private const long MaxChunk   = 8L * 1024 * 1024;   // 每块上限 8 MB
    /// <summary>
    /// Caps both the number of parallel workers and the initial chunk count in the sizing step.
    /// </summary>
    private const int  MaxWorkers = 8;
    private const int  MaxChunks  = 64;                // 单次任务最大块数（防止写爆）

    /// <summary>
    /// The candidates are mirror URLs for the same file, and tmp is the scratch path. onBytes
    /// receives the byte count of each write. It returns true only after tmp has been moved onto
    /// targetPath.
    /// </summary>
    public static async Task<bool> TryDownloadAsync(
        string[] candidates,
        string   targetPath,
        string   tmp,
        CancellationToken ct           = default,
        Action<long>? onBytes          = null)
    {
        if (candidates.Length == 0) return false;

        // 1) 探测并挑出可用镜像 + Content-Length
        long totalSize = -1;
        var pool       = new List<string>();
        foreach (var url in candidates)
        {
            var (len, ok) = await ProbeAsync(url, ct);
            if (ok && len > 0)
            {
                // The first mirror with a positive length fixes the expected size, and any later
                // mirror reporting a different length is left out of the pool.
                if (totalSize < 0) totalSize = len;
                else if (len != totalSize) continue; // 不同镜像大小不一致
                pool.Add(url);
            }
        }

        // totalSize stays -1 when no probe succeeded, so this also covers the case where every
        // mirror failed.
        if (totalSize < Threshold || pool.Count == 0)
            return false;   // 太小或无可用镜像：让调用方走单流下载

        // 2) 计算分块大小和块数
        int chunkCount    = (int)MathCompat.Clamp(totalSize / MinChunk, 1L, MaxWorkers);
        long chunkSize    = totalSize / chunkCount;
        chunkSize         = MathCompat.Clamp(chunkSize, MinChunk, MaxChunk);
        chunkCount        = (int)Math.Ceiling((double)totalSize / chunkSize);
        // Example: a 1 GB file gives 128 chunks of 8 MB, which is cut to 64 chunks of 16 MB, so
        // the chunk size can exceed MaxChunk here.
        if (chunkCount > MaxChunks)
        {
            chunkCount = MaxChunks;
            chunkSize  = (long)Math.Ceiling(totalSize / (double)MaxChunks);
        }
        if (chunkSize < MinChunk / 2) return false;

        // 3) 预创建目标文件
        try
        {
            // FileMode.Create truncates any old temp file, and SetLength preallocates the full
            // size so every chunk offset already exists before the workers write.
            await using var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 512 * 1024);
            fs.SetLength(totalSize);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return false; }

        var written = new bool[chunkCount];
        // One handle is shared by all workers; RandomAccess writes carry their own offsets, so
        // disjoint chunks need no shared file position.
        var handle = File.OpenHandle(
            tmp, FileMode.Open, FileAccess.Write,
            FileShare.ReadWrite, FileOptions.None, 0);

        int workers = Math.Min(MaxWorkers, chunkCount);

        async Task Worker(int w)
        {
            // Chunks are dealt round-robin: with 8 workers and 13 chunks, worker 0 takes chunks 0
            // and 8, and worker 5 takes only chunk 5.
            for (int c = w; c < chunkCount; c += workers)
            {
                if (ct.IsCancellationRequested) return;
                var ok = await FetchChunk(pool,
                                          handle, c, chunkSize, totalSize, ct, onBytes);
                // Each slot is set only by the worker that owns that chunk index; a slot left
                // false by an early cancel return fails the whole download.
                written[c] = ok;
            }
        }

        try
        {
            var tasks = Enumerable.Range(0, workers)
                                   .Select(w => Task.Run(() => Worker(w)))
                                   .ToArray();
            await Task.WhenAll(tasks);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return false; }
        finally { try { handle.Dispose(); } catch { } }

        // A single failed chunk discards the whole temp file.
        foreach (var b in written)
            if (!b) { try { File.Delete(tmp); } catch { } return false; }

        FileCompat.Move(tmp, targetPath, overwrite: true);
        return true;
    }

    // ===========================================================================

    private static readonly ConcurrentDictionary<string, bool> RangeSupport =
        new(StringComparer.OrdinalIgnoreCase);

    private static async Task<bool> FetchChunk(
        List<string>  pool,
        Microsoft.Win32.SafeHandles.SafeFileHandle handle,
        int           chunkIndex,
        long          chunkSize,
        long          totalSize,
        CancellationToken ct,
        Action<long>? onBytes = null)
    {
        // The last chunk may be shorter, for example 100 MB at 8 MB gives chunk 12 the range 96 MB
        // to 100 MB.
        long startOff = chunkIndex * chunkSize;
        long endOff   = Math.Min(startOff + chunkSize, totalSize);
        long expected = endOff - startOff;

        foreach (var url in pool)
        {
            if (ct.IsCancellationRequested) return false;
            // A mirror that ParallelGovernor reports as cooling down with time left is skipped for
            // this chunk.
            if (ParallelGovernor.IsCoolingDown(url, out double cool) && cool > 0) continue;

            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                // Range 闭区间（含两端）
                req.Headers.Range = new RangeHeaderValue(startOff, endOff - 1);

                using var resp =
                    await Http.Client.SendAsync(
                        req,
                        HttpCompletionOption.ResponseHeadersRead,
                        ct);

                ParallelGovernor.Report(url, (int)resp.StatusCode);

                // The status is reported before this check, and any answer other than 206 moves on
                // to the next mirror.
                if (resp.StatusCode != System.Net.HttpStatusCode.PartialContent) continue;

                long? contentLen = resp.Content.Headers.ContentLength;
                // A missing Content-Length is accepted; the byte count is then checked while
                // writing.
                if (contentLen.HasValue && contentLen.Value != expected) continue;

                await using var stream = await resp.Content.ReadAsStreamAsync(ct);

                var buf    = new byte[512 * 1024]; // 512 KB 读写缓冲
                long filePos = startOff;
                while (true)
                {
                    int n = await stream.ReadAsync(buf, ct);
                    if (n <= 0) break;

                    await RandomAccess.WriteAsync(handle, buf.AsMemory(0, n), filePos, ct);
                    filePos += n;
                    onBytes?.Invoke(n);

                    if (filePos > endOff) return false; // 写超了，不可能
                }

                // Success needs exactly the requested bytes, and a short body counts as failure
                // for this mirror.
                return filePos == endOff;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception) { }
        }
        return false;
    }

    /// <summary>
    /// 探测 url: GET bytes=0-0 看是否支持 Range 并返回完整长度。
    /// 同时缓存结果在 RangeSupport（用 ConcurrentDictionary）。
    /// </summary>
    private static async Task<(long totalSize, bool rangeOk)> ProbeAsync(string url, CancellationToken ct)
    {
        // A 206 answer records the host as supporting Range and returns the total length from
        // Content-Range, or -1 when it is absent. A 200 answer records the host as unsupported.
        // Any other status or error yields (-1, false).
        string host = ParallelGovernor.HostOf(url);
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Range = new RangeHeaderValue(0, 0); // 1 字节 Range 是探测信号最好的方式
            using var resp =
                await Http.Client.SendAsync(
                    req,
                    HttpCompletionOption.ResponseHeadersRead,
                    ct);

            if (resp.StatusCode == System.Net.HttpStatusCode.PartialContent)
            {
                long len = resp.Content.Headers.ContentRange?.Length ?? -1;
                RangeSupport[host] = true;
                return (len, true);
            }
            if (resp.StatusCode == System.Net.HttpStatusCode.OK)
                RangeSupport[host] = false;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { }
        return (-1, false);
    }
}
