/*
 * Installs a launcher update, checks and signs launcher release descriptions, and downloads
 * content-addressed blobs. LauncherInstaller copies a file next to the target launcher, checks its
 * SHA-256, then swaps it into place. LauncherReleaseFormat wraps a release as base64 JSON in an
 * envelope with an RSA-PSS/SHA-256 signature and applies one set of validation rules both when
 * signing and when verifying. Downloader fetches a blob over HTTP, either as a whole object or as
 * a byte range inside a container object, with resume, timeouts, pausing, progress and speed
 * reports, retries, and a final hash check.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace Nova.Core;

public static class LauncherInstaller
{
    public static async Task Replace(string source, string target, string expectedHash)
    {
        // The file name must be exactly NovaLauncher.exe (case ignored) and the hash must pass
        // Format.IsHash, otherwise nothing on disk is touched.
        if (!Path.GetFileName(target).Equals("NovaLauncher.exe", StringComparison.OrdinalIgnoreCase) || !Format.IsHash(expectedHash)) throw new IOException("Неверный путь обновления.");
        string parent = Path.GetDirectoryName(Path.GetFullPath(target))!;
        target = SafePath.Resolve(parent, "NovaLauncher.exe", false);
        SafePath.RejectLinks(source);
        // The copy is staged in the target's own directory so that the final replace or move stays
        // inside one directory.
        string replacement = SafePath.Resolve(parent, "NovaLauncher.new.exe", false);
        File.Copy(source, replacement, true);
        // The copy is hashed rather than the source, so corruption during copying is caught too,
        // and a bad copy is deleted before throwing.
        if (await Format.Hash(replacement) != expectedHash) { File.Delete(replacement); throw new IOException("Копия обновления повреждена."); }
        // Forces the staged bytes to disk before the swap, so the launcher cannot be replaced by a
        // file whose contents were not yet written.
        using (FileStream forceFlush = new(replacement, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) forceFlush.Flush(true);
        // File.Replace with ignoreMetadataErrors true swaps over an existing launcher, while a
        // first install simply moves the copy into place.
        if (File.Exists(target)) File.Replace(replacement, target, null, true); else File.Move(replacement, target);
    }
}

/// <summary>Подписанная спецификация полного лаунчера для скачивания и перезапуска.</summary>
public sealed record LauncherRelease(int Schema, long Revision, string Version, Blob Full);

/// <summary>Проверка и подпись спецификации обновления лаунчера.</summary>
public static class LauncherReleaseFormat
{
    public static void Validate(LauncherRelease release)
    {
        // The size must be between 1 byte and 512 MiB, and the URL must be the fixed prefix plus
        // the hash, so the location always follows from the content address.
        if (release.Schema != 1 || release.Revision < 1 || !Version.TryParse(release.Version, out _) || release.Full is null || !Format.IsHash(release.Full.Sha256) ||
            release.Full.Size is < 1 or > 536870912 || release.Full.Url != "updates/objects/" + release.Full.Sha256)
            throw new InvalidDataException("Неверное описание обновления лаунчера.");
    }

    /// <summary>
    /// The signature covers the exact payload bytes from the envelope, so the release JSON is only
    /// parsed after the signature holds, and Validate still runs afterwards.
    /// </summary>
    public static LauncherRelease Verify(byte[] bytes, string publicKey)
    {
        Envelope envelope = JsonSerializer.Deserialize<Envelope>(bytes, Format.Json) ?? throw new InvalidDataException("Нет подписи.");
        byte[] payload = Convert.FromBase64String(envelope.Payload);
        using RSA rsa = RSA.Create();
        rsa.ImportFromPem(publicKey.AsSpan());
        if (!rsa.VerifyData(payload, Convert.FromBase64String(envelope.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            throw new InvalidDataException("Подпись обновления лаунчера недействительна.");
        LauncherRelease release = JsonSerializer.Deserialize<LauncherRelease>(payload, Format.Json) ?? throw new InvalidDataException("Нет версии.");
        Validate(release);
        return release;
    }

    public static byte[] Sign(LauncherRelease release, string privateKey)
    {
        // Validating first means Sign refuses any release that Verify would later reject.
        Validate(release);
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(release, Format.Json);
        using RSA rsa = RSA.Create();
        rsa.ImportFromPem(privateKey.AsSpan());
        // Verify checks the signature over these payload bytes themselves, so it never has to
        // serialize the release again to reproduce them.
        return JsonSerializer.SerializeToUtf8Bytes(new Envelope(Convert.ToBase64String(payload), Convert.ToBase64String(rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))), Format.Json);
    }
}


/// <summary>Контентный адрес объекта. URL относителен к baseUrl и хранится в манифесте.</summary>
public sealed record Blob(string Sha256, long Size, string Url);

/// <summary>Патч к файлу с указанным исходным SHA-256.</summary>
public sealed record Delta(string FromSha256, Blob Patch);

/// <summary>Файл в MPQ с кодом локали.</summary>
public sealed record MpqMember(string Path, Blob Content, uint Locale = 0);

public sealed class Downloader
{
    private readonly HttpClient http;
    private readonly Uri baseUri;
    private readonly IProgress<Status>? progress;
    private readonly PauseGate? pause;

    public Downloader(HttpClient http, Uri baseUri, IProgress<Status>? progress = null, PauseGate? pause = null) { this.http = http; this.baseUri = baseUri; this.progress = progress; this.pause = pause; }

    /// <summary>
    /// With a container, the blob is the byte slice that starts at containerOffset, so it must fit:
    /// a 30-byte blob in a 100-byte container allows offsets 0 through 70.
    /// </summary>
    public async Task Fetch(Blob blob, string destination, CancellationToken ct, Blob? container = null, long containerOffset = 0)
    {
        if (container is not null && (containerOffset < 0 || blob.Size <= 0 || containerOffset > container.Size - blob.Size)) throw new InvalidDataException("Неверный диапазон загрузки MPQ.");
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        for (int attempt = 0; attempt < 4; attempt++)
        {
            try
            {
                // Any existing file is treated as a partial download, and its length is the resume
                // point.
                long offset = File.Exists(destination) ? new FileInfo(destination).Length : 0;
                if (offset > blob.Size) { File.Delete(destination); offset = 0; }
                // A file that is already full size skips the network but is still hashed below.
                if (offset != blob.Size || !File.Exists(destination))
                using (HttpRequestMessage request = new(HttpMethod.Get, new Uri(baseUri, container?.Url ?? blob.Url))) {
                    request.Headers.AcceptEncoding.ParseAdd("identity");
                    // A blob of 30 bytes at container offset 70 with 10 bytes on disk requests
                    // bytes 80 to 99.
                    if (container is not null) request.Headers.Range = new(containerOffset + offset, containerOffset + blob.Size - 1);
                    else if (offset > 0) request.Headers.Range = new(offset, null);
                    using CancellationTokenSource headerTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // This timeout covers only the wait for response headers; reading the body has
                    // its own idle timeout.
                    headerTimeout.CancelAfter(TimeSpan.FromSeconds(45));
                    using HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, headerTimeout.Token);
                    response.EnsureSuccessStatusCode();
                    // Sizes and hashes refer to the raw bytes, so any content encoding from the
                    // host is rejected.
                    if (response.Content.Headers.ContentEncoding.Count != 0)
                        throw new IOException("Хостинг изменяет кодирование файлов.");
                    if (response.StatusCode == HttpStatusCode.PartialContent)
                    {
                        var range = response.Content.Headers.ContentRange;
                        // A 206 response must cover exactly the requested span, and its total
                        // length must be the container or blob size.
                        if (range?.From != containerOffset + offset || range.Length != (container?.Size ?? blob.Size) || range.To != containerOffset + blob.Size - 1) throw new IOException("Неверный ответ HTTP Range.");
                    }
                    else if (response.StatusCode == HttpStatusCode.OK && container is null) offset = 0;
                    else throw new IOException(container is null ? "Ожидался HTTP 200/206." : "Хостинг не отдал запрошенный диапазон MPQ (HTTP 206).");
                    if (response.Content.Headers.ContentLength is { } length && length != blob.Size - offset) throw new IOException("Размер ответа не соответствует манифесту.");
                    await using Stream input = await response.Content.ReadAsStreamAsync(ct);
                    await using FileStream output = new(destination, offset == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.None, 1 << 20, true);
                    byte[] buffer = new byte[1 << 20];
                    long done = offset;
                    Stopwatch sampleClock = Stopwatch.StartNew();
                    long sampleBytes = offset;
                    double speed = 0;
                    progress?.Report(new("Загрузка", done, blob.Size, Phase: UpdatePhase.Idle));
                    while (true) {
                        // Pausing is checked between chunks, so a pause takes effect after at most
                        // one 1 MiB buffer.
                        if (pause is not null) await pause.Wait(ct);
                        using CancellationTokenSource idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
                        // A new 45-second token per read means a stalled body fails, but a slow
                        // one that keeps sending does not.
                        idle.CancelAfter(TimeSpan.FromSeconds(45));
                        int count = await input.ReadAsync(buffer, idle.Token);
                        if (count == 0) break;
                    if (count > blob.Size - done) throw new IOException("Сервер прислал лишние данные.");
                    await output.WriteAsync(buffer.AsMemory(0, count), ct);
                    done += count;
                    if (sampleClock.Elapsed.TotalSeconds >= 0.5)
                    {
                        double rate = (done - sampleBytes) / sampleClock.Elapsed.TotalSeconds;
                        // The speed is refreshed every half second or more as an even average of
                        // the previous estimate and the new rate: 10 MB/s then 20 MB/s gives 15
                        // MB/s.
                        speed = speed > 0 ? speed * 0.5 + rate * 0.5 : rate;
                        sampleBytes = done;
                        sampleClock.Restart();
                    }
                    progress?.Report(new("Загрузка", done, blob.Size, speed, Phase: UpdatePhase.Idle));
                    }
                    await output.FlushAsync(ct);
                    output.Flush(true);
                    // A body that ends early throws and is retried, and the partial file stays on
                    // disk so the next attempt resumes from it.
                    if (done != blob.Size) throw new IOException("Загрузка прервана.");
                }
                else progress?.Report(new("Загрузка", blob.Size, blob.Size, Phase: UpdatePhase.Idle));
                progress?.Report(new("Проверка SHA-256…", Phase: UpdatePhase.Idle));
                // A hash mismatch deletes the file, so a retry starts over instead of resuming
                // from corrupt bytes.
                if (await Format.Hash(destination, ct, pause) != blob.Sha256) { File.Delete(destination); throw new IOException("SHA-256 загрузки не совпадает."); }
                break;
            }
            catch (Exception exception) when ((exception is IOException or HttpRequestException or OperationCanceledException) && !ct.IsCancellationRequested && attempt < 3)
            {
                // There are four attempts with waits of 1, 2 and 3 seconds. Timeouts come from
                // linked tokens and do not cancel ct, so they are retried. Cancellation by the
                // caller, or a failure on the last attempt, propagates.
                progress?.Report(new("Повтор загрузки: " + exception.Message, Phase: UpdatePhase.Idle));
                await Task.Delay(1000 * (attempt + 1), ct);
            }
        }
    }
}
