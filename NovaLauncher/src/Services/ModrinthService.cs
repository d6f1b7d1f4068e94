/*
 * Talks to the Modrinth v2 API and unpacks .mrpack archives into an instance folder. Search,
 * GetVersions and GetLatestVersion send GET requests through DownloadService.GetString.
 * GetLatestVersionsByHashesAsync posts a batch of SHA1 hashes and gets back the newest matching
 * version per hash. InstallMrpackFiles first calls ExtractMrpack, which reads modrinth.index.json
 * and copies the overrides folders into the instance. It then queues each client-usable file in
 * the index for a batch download.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace NovaLauncher.Services;

/// <summary>
/// Modrinth API integration — search projects, get versions, export/import .mrpack modpacks.
/// </summary>
public class ModrinthService
{
    private const string Base = "https://api.modrinth.com/v2";

    public async Task<(bool Ok, List<ModrinthSearchResultItem>? Hits, int TotalHits)> Search(
        string query, string projectType, int limit = 20, int offset = 0, CancellationToken ct = default)
    {
        // The facets value is a JSON array of arrays, here holding one filter on project type;
        // index=downloads asks for results ordered by download count.
        var facets = $"[[\"project_type:{projectType}\"]]";
        var (ok, json) = await DownloadService.GetString(
            $"{Base}/search?query={Uri.EscapeDataString(query)}&limit={limit}&offset={offset}&facets={Uri.EscapeDataString(facets)}&index=downloads", false, ct);
        if (!ok || json.IsNullOrEmpty())
            return (false, null, 0);

        try
        {
            using var doc = JsonDocument.Parse(json);
            var hits = doc.RootElement.GetProperty("hits");
            var results = JsonSerializer.Deserialize<List<ModrinthSearchResultItem>>(hits.GetRawText());
            // When total_hits is absent the count of returned hits is used instead.
            int totalHits = doc.RootElement.TryGetProperty("total_hits", out var th)
                ? th.GetInt32()
                : (results?.Count ?? 0);
            return (true, results, totalHits);
        }
        catch { return (false, null, 0); }
    }

    public async Task<(bool Ok, List<ModrinthVersion>? Versions)> GetVersions(string projectId,
        string? gameVersion = null, string? loader = null, CancellationToken ct = default)
    {
        var parts = new List<string>();
        // Filters are sent as URL-escaped one-element JSON arrays; with neither filter the URL has
        // no query string.
        if (!gameVersion.IsNullOrEmpty()) parts.Add($"game_versions={Uri.EscapeDataString($"[\"{gameVersion}\"]")}");
        if (!loader.IsNullOrEmpty()) parts.Add($"loaders={Uri.EscapeDataString($"[\"{loader}\"]")}");
        var (ok, json) = await DownloadService.GetString($"{Base}/project/{projectId}/version{(parts.Count > 0 ? "?" + string.Join("&", parts) : "")}", false, ct);
        if (!ok || json.IsNullOrEmpty()) return (false, null);

        try
        {
            var versions = JsonSerializer.Deserialize<List<ModrinthVersion>>(json);
            return (true, versions);
        }
        catch { return (false, null); }
    }

    /// <summary>
    /// Resolve the latest Modrinth versions for local files by SHA1 hash.
    /// Used by bulk update checks so one installed mod does not require a slug lookup.
    /// </summary>
    public async Task<(bool Ok, Dictionary<string, ModrinthVersion>? Updates)> GetLatestVersionsByHashesAsync(
        IEnumerable<string> hashes,
        string? gameVersion,
        string? loader,
        CancellationToken ct = default)
    {
        // Hashes are lowercased and deduplicated, and at most 200 are sent; any beyond that get no
        // entry in the result.
        var cleanHashes = hashes
            .Where(h => !h.IsNullOrWhiteSpace())
            .Select(h => h.ToLowerInvariant())
            .Distinct()
            .Take(200)
            .ToList();

        // An empty list returns success with an empty map and sends no request.
        if (cleanHashes.Count == 0)
            return (true, new Dictionary<string, ModrinthVersion>(StringComparer.OrdinalIgnoreCase));

        // Request body for the version_files/update endpoint; game_versions and loaders are added
        // only when given, so an omitted one leaves that filter off.
        var payload = new Dictionary<string, object?>
        {
            ["hashes"] = cleanHashes,
            ["algorithm"] = "sha1",
        };
        if (!gameVersion.IsNullOrWhiteSpace())
            payload["game_versions"] = new[] { gameVersion };
        if (!loader.IsNullOrWhiteSpace())
            payload["loaders"] = new[] { loader };

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{Base}/version_files/update")
            {
                Content = new StringContent(
                    JsonSerializer.Serialize(payload),
                    Encoding.UTF8,
                    "application/json"),
            };

            using var resp = await Http.Client.SendAsync(request, ct);
            if (!resp.IsSuccessStatusCode)
                return (false, null);

            var json = await resp.Content.ReadAsStringAsync(ct);
            // The response maps each sent hash to its newest matching version; hashes with no
            // match are absent, which CheckAsync treats as no update.
            var updates = JsonSerializer.Deserialize<Dictionary<string, ModrinthVersion>>(json);
            return (true, updates);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates so the caller stops; any other network or parse error
            // becomes Ok false.
            throw;
        }
        catch
        {
            return (false, null);
        }
    }

    /// <summary>
    /// Returns the first version in the order the API lists them, or null when the request fails or
    /// nothing matches the filters.
    /// </summary>
    public async Task<ModrinthVersion?> GetLatestVersion(string projectId, string gameVersion, string? loader = null, CancellationToken ct = default)
    {
        var (ok, versions) = await GetVersions(projectId, gameVersion, loader, ct);
        return versions?.FirstOrDefault();
    }

    // --- .mrpack ---
    public static async Task<(bool Ok, MrpackIndex? Index, string Msg)> ExtractMrpack(string mrpackPath, string instanceRoot)
    {
        try
        {
            // Only an entry named exactly modrinth.index.json at the archive root counts as the
            // index.
            using var zip = ZipFile.OpenRead(mrpackPath);
            var indexEntry = zip.Entries.FirstOrDefault(e => e.FullName == "modrinth.index.json");
            if (indexEntry == null) return (false, null, "无效的 .mrpack 文件");

            string jsonStr;
            using (var stream = indexEntry.Open())
            using (var reader = new StreamReader(stream))
                jsonStr = await reader.ReadToEndAsync();
            var index = JsonSerializer.Deserialize<MrpackIndex>(jsonStr);
            // Overrides are extracted only after the index parsed, so a pack with an unreadable
            // index writes nothing to the instance.
            if (index == null) return (false, null, "索引解析失败");

            // Extract overrides
            ExtractOverrides(zip, instanceRoot);
            return (true, index, "");
        }
        catch (Exception ex) { return (false, null, ex.Message); }
    }

    /// <summary>
    /// Copies entries under overrides/ and client-overrides/ into the instance with the prefix
    /// removed, e.g. overrides/config/a.toml becomes config/a.toml under instanceRoot.
    /// </summary>
    private static void ExtractOverrides(ZipArchive zip, string instanceRoot)
    {
        var instanceFull = Path.GetFullPath(instanceRoot);
        Directory.CreateDirectory(instanceFull);

        // client-overrides entries go last, so they win over the same names under overrides.
        foreach (var entry in zip.Entries.OrderBy(e => e.FullName.Replace('\\', '/').StartsWith("client-overrides/", StringComparison.OrdinalIgnoreCase)))
        {
            // Separators are normalized to forward slashes so prefix tests also match names
            // written with backslashes.
            var name = entry.FullName.Replace('\\', '/');
            string? relative = null;
            if (name.StartsWith("overrides/", StringComparison.OrdinalIgnoreCase))
                relative = name["overrides/".Length..];
            else if (name.StartsWith("client-overrides/", StringComparison.OrdinalIgnoreCase))
                relative = name["client-overrides/".Length..];
            // Skips entries outside both prefixes, the bare prefix folder, and directory entries,
            // which have no file to extract.
            if (relative == null || relative.Length == 0 || name.EndsWith("/", StringComparison.Ordinal))
                continue;

            var target = Path.GetFullPath(Path.Combine(instanceRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
            // After ".." segments are resolved the target must lie strictly inside the instance
            // folder; entries resolving elsewhere are skipped.
            if (!target.StartsWith(instanceFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                continue;

            try
            {
                // Ensure parent directory exists
                var dir = Path.GetDirectoryName(target);
                if (dir != null) Directory.CreateDirectory(dir);
                entry.ExtractToFile(target, overwrite: true);
            }
            catch { /* skip individual file errors */ }
        }
    }

    /// <summary>
    /// Returns false if the pack cannot be opened or its index parsed, or when the batch download
    /// reports failure; a pack listing no downloadable files succeeds once overrides are written.
    /// </summary>
    public async Task<bool> InstallMrpackFiles(string mrpackPath, string instanceRoot,
        Action<string, double, string>? onProgress, CancellationToken ct)
    {
        var (ok, index, _) = await ExtractMrpack(mrpackPath, instanceRoot);
        if (!ok || index == null) return false;

        // Collect files to download (skip server-only env)
        var batch = new List<(string Url, string SavePath, string? Sha1)>();
        var instanceFull = Path.GetFullPath(instanceRoot);
        Directory.CreateDirectory(instanceFull);

        foreach (var mf in index.Files ?? new())
        {
            // Files whose env marks the client as unsupported are server-only and left out;
            // missing env data counts as needed.
            if (mf.Env != null && mf.Env.TryGetValue("client", out var env) && string.Equals(env, "unsupported", StringComparison.OrdinalIgnoreCase))
                continue;
            // Only the first listed download URL is used.
            var url = mf.Downloads?.FirstOrDefault();
            if (url.IsNullOrEmpty()) continue;
            var relative = mf.Path.Replace('/', Path.DirectorySeparatorChar);
            var target = Path.GetFullPath(Path.Combine(instanceRoot, relative));
            // Same containment check as for overrides, so an index path resolving outside the
            // instance is dropped.
            if (!target.StartsWith(instanceFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(target, instanceFull, StringComparison.OrdinalIgnoreCase))
                continue;
            string? sha1 = null;
            // The hash stays null when the index lists no sha1.
            mf.Hashes?.TryGetValue("sha1", out sha1);
            batch.Add((url, target, sha1));
        }

        if (batch.Count == 0) return true;

        // Download with parallel batch
        return await DownloadService.DownloadBatch(batch, "modrinth files",
            (p, name) => onProgress?.Invoke("整合包内容", p, name),
            false, ct, 6, null);
    }

    /// <summary>
    /// Reports progress once, after the download ends: 1.0 on success, 0 on failure.
    /// </summary>
    public async Task<bool> DownloadSimple(string url, string targetPath, string? sha1,
        Action<string, double, string>? onProgress, CancellationToken ct)
    {
        var ok = await DownloadService.DownloadVerified(url, targetPath, sha1, ct: ct);
        onProgress?.Invoke("下载", ok ? 1.0 : 0, Path.GetFileName(targetPath));
        return ok;
    }
}
