/*
 * Installs a local file picked by the user into the launcher. InstallAsync sorts the file by its
 * extension and, for zips, by the entries inside it. It then copies the file into one of the
 * instance's folders, unpacks it as a world save, or builds a new modpack instance. Both modpack
 * paths follow the same order: reserve a unique instance id, install the base game or loader, copy
 * that version into the instance folder under the new id, then fill in pack files. Every path
 * returns a LocalInstallResult, and exceptions and cancellation are turned into failure results.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using NovaLauncher.Models;

namespace NovaLauncher.Services;

public static class LocalInstallService
{
    /// <summary>
    /// Shared by the CurseForge manifest and file-lookup parsing; case-insensitive matching sits
    /// alongside the explicit JsonPropertyName attributes.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestJson = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Returns a result instead of throwing, so callers only need to check Ok and Message; progress
    /// gets a step label and a fraction from 0 to 1.
    /// </summary>
    public static async Task<LocalInstallResult> InstallAsync(string file, InstanceInfo instance,
        Action<string, double>? progress = null, CancellationToken ct = default)
    {
        try
        {
            if (!File.Exists(file)) return Fail("文件不存在：" + file);
            // Lower-cased so ".MRPACK" and ".Jar" are routed the same as their lower-case forms.
            string ext = Path.GetExtension(file).ToLowerInvariant();
            if (ext == ".mrpack")
                return await InstallModpackAsync(file, progress, ct);
            if (ext is ".jar" or ".litemod")
                return CopyTo(Core.ModsDirFor(instance), file, "模组");
            // A plain .zip could be several kinds of content, so its entries decide the route; a
            // zip that matches no marker, or cannot be opened, is copied into mods.
            if (ext == ".zip")
            {
                string kind = DetectZipKind(file);
                if (kind == "modpack") return await InstallModpackAsync(file, progress, ct);
                if (kind == "world") return InstallWorld(file, instance);
                if (kind == "resourcepack") return CopyTo(Core.ResourcePacksDirFor(instance), file, "资源包");
                if (kind == "shader") return CopyTo(Core.ShaderPacksDirFor(instance), file, "光影");
                if (kind == "curseforge") return await InstallCurseForgeAsync(file, progress, ct);
                return CopyTo(Core.ModsDirFor(instance), file, "模组");
            }
            return Fail("不支持的文件类型：" + ext);
        }
        catch (OperationCanceledException) { return Fail("安装已取消"); }
        catch (Exception ex) { return Fail("安装失败：" + ex.Message); }
    }

    /// <summary>
    /// Keeps the original file name and overwrites a file of the same name already in dir; Target
    /// is the copied path.
    /// </summary>
    private static LocalInstallResult CopyTo(string dir, string file, string label)
    {
        Directory.CreateDirectory(dir);
        string target = Path.Combine(dir, Path.GetFileName(file));
        File.Copy(file, target, true);
        return new LocalInstallResult { Ok = true, Message = $"已安装{label}：{Path.GetFileName(file)}", Target = target };
    }

    private static LocalInstallResult InstallWorld(string file, InstanceInfo instance)
    {
        string savesDir = Core.SavesDirFor(instance);
        Directory.CreateDirectory(savesDir);
        string baseName = Path.GetFileNameWithoutExtension(file);
        // A GUID-named folder under the system temp path, so concurrent imports do not share an
        // extraction folder.
        string temp = Path.Combine(Path.GetTempPath(), "nova-world-" + Guid.NewGuid().ToString("N"));
        try
        {
            ZipFile.ExtractToDirectory(file, temp, true);
            var directories = Directory.GetDirectories(temp);
            var rootFiles = Directory.GetFiles(temp);
            // Unwraps a zip holding one top folder and nothing else, so "MyWorld/level.dat"
            // becomes saves/<name>/level.dat instead of saves/<name>/MyWorld/level.dat.
            string source = directories.Length == 1 && rootFiles.Length == 0 ? directories[0] : temp;
            string target = Path.Combine(savesDir, baseName);
            // Picks the first free save name: "World", then "World-2", "World-3", and so on, so an
            // existing save is never merged into.
            int suffix = 2;
            while (Directory.Exists(target))
            {
                target = Path.Combine(savesDir, baseName + "-" + suffix);
                suffix++;
            }
            Directory.CreateDirectory(target);
            foreach (string dir in Directory.GetDirectories(source))
                CopyDirectory(dir, Path.Combine(target, Path.GetFileName(dir)));
            foreach (string item in Directory.GetFiles(source))
                File.Copy(item, Path.Combine(target, Path.GetFileName(item)), true);
            return new LocalInstallResult { Ok = true, Message = $"已导入存档：{baseName}", Target = target };
        }
        finally
        {
            // Cleanup runs on success and on failure; a delete error is ignored so it cannot
            // replace the method's result or exception.
            try { if (Directory.Exists(temp)) Directory.Delete(temp, true); } catch { }
        }
    }

    /// <summary>
    /// Recursive copy that creates each target folder before filling it and overwrites files that
    /// already exist.
    /// </summary>
    private static void CopyDirectory(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (string file in Directory.GetFiles(source))
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
        foreach (string dir in Directory.GetDirectories(source))
            CopyDirectory(dir, Path.Combine(target, Path.GetFileName(dir)));
    }

    // 判断 zip 的真实用途
    private static string DetectZipKind(string file)
    {
        try
        {
            using var zip = ZipFile.OpenRead(file);
            // Backslashes are normalised so entries written with Windows separators match the "/"
            // patterns below.
            var names = zip.Entries.Select(e => e.FullName.Replace('\\', '/')).ToList();
            // Order matters. Markers are checked from most to least specific, and only exact
            // root-level names match, so a pack.mcmeta nested inside a folder is not detected. A
            // world's level.dat may also sit in one top folder, which InstallWorld unwraps.
            if (names.Any(n => n.Equals("modrinth.index.json", StringComparison.OrdinalIgnoreCase))) return "modpack";
            if (names.Any(n => n.Equals("manifest.json", StringComparison.OrdinalIgnoreCase))) return "curseforge";
            // Besides a root level.dat, this accepts level.dat exactly one folder deep: for
            // "MyWorld/level.dat" (length 17) the only '/' is at index 7, which equals 17 - 10;
            // "a/b/level.dat" fails because its first '/' is earlier. The && binds tighter than
            // ||.
            if (names.Any(n => n.Equals("level.dat", StringComparison.OrdinalIgnoreCase)
                || n.EndsWith("/level.dat", StringComparison.OrdinalIgnoreCase) && n.IndexOf('/') == n.Length - "/level.dat".Length)) return "world";
            // Any entry under a root "shaders/" folder marks a shader pack, even without other
            // markers.
            if (names.Any(n => n.StartsWith("shaders/", StringComparison.OrdinalIgnoreCase))) return "shader";
            if (names.Any(n => n.Equals("pack.mcmeta", StringComparison.OrdinalIgnoreCase))) return "resourcepack";
        }
        catch { }
        return "unknown";
    }

    // ------------- 安装整合包为独立实例 -------------
    private static async Task<LocalInstallResult> InstallModpackAsync(string zipPath,
        Action<string, double>? progress, CancellationToken ct)
    {
        string title = Path.GetFileNameWithoutExtension(zipPath);
        try
        {
            // The pack title only seeds the id; UniqueInstanceId must run before extraction
            // because ExtractMrpack writes straight into instRoot.
            string rawName = "Modpack-" + SafeName(title);
            string instanceId = UniqueInstanceId(rawName);
            string instRoot = Path.Combine(Core.VersionsDir, instanceId);
            progress?.Invoke("解析整合包", 0.1);

            var (ok, index, err) = await ModrinthService.ExtractMrpack(zipPath, instRoot);
            if (!ok || index == null) return Fail("整合包解析失败：" + err);
            // The index name replaces the file name only for the result message; the instance id
            // is already fixed from the file name.
            if (!string.IsNullOrWhiteSpace(index.Name)) title = index.Name;

            string mcVersion = index.Dependencies?.GetValueOrDefault("minecraft") ?? "";
            if (mcVersion.IsNullOrEmpty()) return Fail("整合包缺少 Minecraft 版本信息");
            // The loader is the first dependency other than "minecraft" in enumeration order; if
            // there is none, kv's Key is null and loaderKey becomes "".
            var kv = index.Dependencies?.FirstOrDefault(d => d.Key != "minecraft");
            string loaderKey = kv?.Key ?? "";
            // Strips a "-loader" suffix so the key matches the loader names in
            // InstallCurseLoaderAsync, e.g. "fabric-loader" becomes "fabric".
            if (loaderKey.EndsWith("-loader", StringComparison.OrdinalIgnoreCase)) loaderKey = loaderKey[..^"-loader".Length];
            string loaderVer = kv?.Value ?? "";

            var install = Core.NewInstall();
            progress?.Invoke("安装基础版本 " + mcVersion, 0.25);

            // Joined as "<loader>-<version>", e.g. "fabric-0.15.0", the same shape as a CurseForge
            // modLoaders id, so both paths share InstallCurseLoaderAsync.
            string loaderId = loaderKey.IsNullOrEmpty() ? "" : loaderKey + "-" + loaderVer;
            var (baseOk, tempId) = await InstallCurseLoaderAsync(install, mcVersion, loaderId, ct);
            if (!baseOk || tempId.IsNullOrEmpty()) return Fail("整合包需要的基础版本安装失败");
            // Runs after extraction, so base version files are added on top of the pack content
            // already in instRoot, overwriting same-named files.
            if (!CopyVersionToInstance(tempId!, instanceId, instRoot)) return Fail("创建整合包实例失败");

            progress?.Invoke("下载整合包内容", 0.65);
            // Pack file progress p from 0 to 1 is mapped onto 0.65 to 1.0; for example p = 0.5
            // reports 0.825.
            bool filesOk = await Core.Modrinth.InstallMrpackFiles(zipPath, instRoot,
                (step, p, detail) => progress?.Invoke(step + " " + detail, 0.65 + p * 0.35), ct);
            if (!filesOk) return Fail("部分整合包文件下载失败，请稍后重试");

            progress?.Invoke("安装完成", 1);
            return new LocalInstallResult { Ok = true, Message = "整合包已安装：" + title, Target = instRoot };
        }
        catch (OperationCanceledException) { return Fail("安装已取消"); }
        catch (Exception ex) { return Fail("整合包安装失败：" + ex.Message); }
    }

    /// <summary>
    /// Holds only the manifest.json fields this installer reads; other fields in the manifest are
    /// ignored during deserialization.
    /// </summary>
    private sealed class CurseManifest
    {
        [System.Text.Json.Serialization.JsonPropertyName("name")]
        public string? Name { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("minecraft")]
        public CurseMinecraft? Minecraft { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("files")]
        public List<CurseFile>? Files { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("overrides")]
        public string? Overrides { get; set; }
    }

    private sealed class CurseMinecraft
    {
        [System.Text.Json.Serialization.JsonPropertyName("version")]
        public string? Version { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("modLoaders")]
        public List<CurseLoader>? ModLoaders { get; set; }
    }

    private sealed class CurseLoader
    {
        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public string? Id { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("primary")]
        public bool Primary { get; set; }
    }

    private sealed class CurseFile
    {
        [System.Text.Json.Serialization.JsonPropertyName("projectID")]
        public int ProjectID { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("fileID")]
        public int FileID { get; set; }

        /// <summary>
        /// Defaults to true, so an entry whose manifest omits "required" is still downloaded;
        /// entries marked false are skipped.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("required")]
        public bool Required { get; set; } = true;
    }

    /// <summary>
    /// Wraps the file lookup response; only data.fileName is read, to name the download and the
    /// saved mod.
    /// </summary>
    private sealed class CurseFileResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("data")]
        public CurseFileData? Data { get; set; }
    }

    private sealed class CurseFileData
    {
        [System.Text.Json.Serialization.JsonPropertyName("fileName")]
        public string? FileName { get; set; }
    }

    private static async Task<LocalInstallResult> InstallCurseForgeAsync(string zipPath,
        Action<string, double>? progress, CancellationToken ct)
    {
        string title = Path.GetFileNameWithoutExtension(zipPath);
        try
        {
            // Kept open for the whole method because the overrides extraction later reads from the
            // same archive.
            using var zip = ZipFile.OpenRead(zipPath);
            // Only a manifest.json at the archive root counts, the same rule DetectZipKind uses to
            // choose this path.
            var manifestEntry = zip.Entries.FirstOrDefault(e => e.FullName.Equals("manifest.json", StringComparison.OrdinalIgnoreCase));
            if (manifestEntry == null) return Fail("无效的 CurseForge 整合包：缺少 manifest.json");

            string json;
            using (var stream = manifestEntry.Open())
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                json = await reader.ReadToEndAsync();
            }
            var manifest = JsonSerializer.Deserialize<CurseManifest>(json, ManifestJson);
            if (manifest == null) return Fail("CurseForge manifest.json 解析失败");
            if (!string.IsNullOrWhiteSpace(manifest.Name)) title = manifest.Name;

            string mcVersion = manifest.Minecraft?.Version ?? "";
            if (mcVersion.IsNullOrEmpty()) return Fail("整合包缺少 Minecraft 版本信息");

            // A loader flagged primary wins; otherwise the first listed loader is used, and with
            // none listed loaderId stays "", which installs plain vanilla.
            var loader = manifest.Minecraft?.ModLoaders?.FirstOrDefault(x => x.Primary)
                         ?? manifest.Minecraft?.ModLoaders?.FirstOrDefault();
            string loaderId = loader?.Id ?? "";

            progress?.Invoke("解析 CurseForge 整合包", 0.08);

            string rawName = "Modpack-" + SafeName(title);
            string instanceId = UniqueInstanceId(rawName);
            string instRoot = Path.Combine(Core.VersionsDir, instanceId);

            var install = Core.NewInstall();
            progress?.Invoke("安装基础版本 " + mcVersion, 0.2);
            var (baseOk, tempId) = await InstallCurseLoaderAsync(install, mcVersion, loaderId, ct);
            if (!baseOk || tempId.IsNullOrEmpty()) return Fail("整合包需要的基础版本安装失败");
            if (!CopyVersionToInstance(tempId!, instanceId, instRoot)) return Fail("创建整合包实例失败");

            // Both the manifest's overrides folder and "client-overrides" are unpacked into the
            // instance; the second pass overwrites files the first one wrote at the same paths.
            ExtractCurseOverrides(zip, instRoot, manifest.Overrides);
            ExtractCurseOverrides(zip, instRoot, "client-overrides");

            progress?.Invoke("解析整合包文件", 0.55);
            var downloads = new List<(string, string, string?)>();
            var files = manifest.Files ?? [];
            for (int i = 0; i < files.Count; i++)
            {
                // Checked once per manifest entry so a long lookup loop stops soon after
                // cancellation.
                ct.ThrowIfCancellationRequested();
                var manFile = files[i];
                if (manFile.ProjectID <= 0 || manFile.FileID <= 0 || !manFile.Required) continue;
                // Spreads lookup progress over 0.55 to 0.70; with 20 files, the 10th reports 0.55
                // + 0.15 * 10 / 20 = 0.625. Math.Max avoids dividing by zero.
                progress?.Invoke($"解析文件 {i + 1}/{files.Count}", 0.55 + 0.15 * (i + 1) / Math.Max(1, files.Count));

                var (fileOk, fileJson) = await DownloadService.GetString(
                    $"https://www.curseforge.com/api/v1/mods/{manFile.ProjectID}/files/{manFile.FileID}", false, ct);
                // A failed or empty lookup skips that file without failing the install, so the
                // instance can end up with fewer mods than the manifest lists.
                if (!fileOk || fileJson.IsNullOrEmpty()) continue;

                var fileResp = JsonSerializer.Deserialize<CurseFileResponse>(fileJson, ManifestJson);
                // GetFileName drops any directory part of the returned name, so the saved file
                // lands directly in the mods folder.
                string fileName = Path.GetFileName(fileResp?.Data?.FileName ?? "");
                if (fileName.IsNullOrEmpty()) continue;

                // Every manifest file is placed in mods, whatever kind of content it is.
                string dir = Path.Combine(instRoot, "mods");
                Directory.CreateDirectory(dir);
                // The file id is split into a thousands part and a remainder for the download
                // path: FileID 4567890 gives 4567 and 890.
                string url = $"https://edge.forgecdn.net/files/{manFile.FileID / 1000}/{manFile.FileID % 1000}/{Uri.EscapeDataString(fileName)}";
                downloads.Add((url, Path.Combine(dir, fileName), null));
            }

            // Also reached when every lookup was skipped, which is still reported as success with
            // a "no extra files" note.
            if (downloads.Count == 0)
            {
                progress?.Invoke("安装完成", 1);
                return new LocalInstallResult { Ok = true, Message = "整合包已安装：" + title + "（无附加文件）", Target = instRoot };
            }

            progress?.Invoke("下载整合包文件", 0.7);
            // Download progress p from 0 to 1 maps onto 0.7 to 1.0.
            bool filesOk = await DownloadService.DownloadBatch(downloads, "CurseForge files", (p, detail) =>
                progress?.Invoke("下载整合包文件 " + detail, 0.7 + p * 0.3), ct: ct);
            if (!filesOk) return Fail("部分整合包文件下载失败，请稍后重试");

            progress?.Invoke("安装完成", 1);
            return new LocalInstallResult { Ok = true, Message = "整合包已安装：" + title, Target = instRoot };
        }
        catch (OperationCanceledException) { return Fail("安装已取消"); }
        catch (Exception ex) { return Fail("CurseForge 整合包安装失败：" + ex.Message); }
    }

    /// <summary>
    /// Returns the version id that CopyVersionToInstance should copy from; an empty or null id, or
    /// Ok false, means the base install failed.
    /// </summary>
    private static async Task<(bool Ok, string? Version)> InstallCurseLoaderAsync(
        InstallService install, string mcVersion, string loaderId, CancellationToken ct)
    {
        string loader = "";
        string ver = "";
        if (!loaderId.IsNullOrEmpty())
        {
            // Splits at the first dash only: "neoforge-20.4.1" gives loader "neoforge" and version
            // "20.4.1". A string with no dash, or one starting with a dash, is taken whole as the
            // loader name with no version.
            int dash = loaderId.IndexOf('-');
            if (dash > 0) { loader = loaderId[..dash].ToLowerInvariant(); ver = loaderId[(dash + 1)..]; }
            else loader = loaderId.ToLowerInvariant();
        }

        switch (loader)
        {
            case "fabric":
            {
                bool ok = await install.InstallFabric(mcVersion, ver.IsNullOrEmpty() ? null : ver, ct);
                // Fabric and Quilt installs do not return an id, so the generated versions folder
                // is looked up afterwards.
                return ok ? (true, FindLoaderInstance(mcVersion, "fabric", ver)) : (false, "");
            }
            case "quilt":
            {
                bool ok = await install.InstallQuilt(mcVersion, ver.IsNullOrEmpty() ? null : ver, ct);
                return ok ? (true, FindLoaderInstance(mcVersion, "quilt", ver)) : (false, "");
            }
            case "forge":
            {
                // With no version given, the first entry of the returned list is used, in whatever
                // order that list comes.
                if (ver.IsNullOrEmpty())
                {
                    var list = await install.GetForgeVersions(mcVersion, ct);
                    ver = list.FirstOrDefault() ?? "";
                }
                if (ver.IsNullOrEmpty()) return (false, "");
                var (ok, tempId) = await install.InstallForge(mcVersion, ver, ct);
                return (ok, tempId ?? "");
            }
            case "neoforge" or "neo":
            {
                if (ver.IsNullOrEmpty())
                {
                    var list = await install.GetNeoForgeVersions(mcVersion, ct);
                    ver = list.FirstOrDefault() ?? "";
                }
                if (ver.IsNullOrEmpty()) return (false, "");
                var (ok, tempId) = await install.InstallNeoForge(mcVersion, ver, ct);
                return (ok, tempId ?? "");
            }
            // An empty or unrecognised loader name installs plain vanilla, and the Minecraft
            // version itself serves as the version id.
            default:
            {
                bool ok = await install.InstallVanillaBase(mcVersion, ct);
                return ok ? (true, mcVersion) : (false, "");
            }
        }
    }

    // 安装加载器后，定位其生成的 versions 目录（命名不一定与用户期望的 id 一致）
    private static string FindLoaderInstance(string mcVersion, string kind, string version)
    {
        // For mcVersion "1.20.1", kind "fabric" and version "0.15.0", the expected id is
        // "1.20.1-fabric-0.15.0".
        string expected = $"{mcVersion}-{kind}-{version}";
        if (!version.IsNullOrEmpty() && File.Exists(Path.Combine(Core.VersionsDir, expected, expected + ".json")))
            return expected;
        try
        {
            // Otherwise it takes the most recently written "<mc>-<kind>-*" folder that holds a
            // matching json, which covers installs that chose their own version or naming.
            string? found = Directory.GetDirectories(Core.VersionsDir, mcVersion + "-" + kind + "-*")
                .Select(Path.GetFileName)
                .Where(id => !id.IsNullOrEmpty()
                    && File.Exists(Path.Combine(Core.VersionsDir, id!, id + ".json")))
                .OrderByDescending(id => File.GetLastWriteTimeUtc(Path.Combine(Core.VersionsDir, id!)))
                .FirstOrDefault();
            if (!found.IsNullOrEmpty()) return found!;
        }
        catch { }
        // Returned even when nothing was found; CopyVersionToInstance then fails its json check,
        // which surfaces as the instance-creation failure.
        return expected;
    }

    // 把已安装的基础版本改造为整合包实例（重写 json 的 id/jar）
    private static bool CopyVersionToInstance(string sourceId, string instanceId, string dest)
    {
        try
        {
            string srcRoot = Path.Combine(Core.VersionsDir, sourceId);
            string srcJson = Path.Combine(srcRoot, sourceId + ".json");
            if (!File.Exists(srcJson)) return false;
            Directory.CreateDirectory(dest);
            // Only top-level files of the source folder are copied. The source json is skipped
            // because it is rewritten below, and the game jar is renamed to match the new id.
            foreach (string f in Directory.GetFiles(srcRoot))
            {
                string name = Path.GetFileName(f);
                if (name.Equals(sourceId + ".json", StringComparison.OrdinalIgnoreCase)) continue;
                string newName = name.Equals(sourceId + ".jar", StringComparison.OrdinalIgnoreCase)
                    ? instanceId + ".jar" : name;
                File.Copy(f, Path.Combine(dest, newName), true);
            }
            var def = JsonSerializer.Deserialize<VersionInfo>(File.ReadAllText(srcJson));
            if (def == null) return false;
            def.Id = instanceId;
            // Jar is changed only when it named the source version itself; a jar pointing at
            // another version is left as it is.
            if (string.Equals(def.Jar, sourceId, StringComparison.OrdinalIgnoreCase)) def.Jar = instanceId;
            File.WriteAllText(Path.Combine(dest, instanceId + ".json"), JsonSerializer.Serialize(def));
            return true;
        }
        catch { return false; }
    }

    private static void ExtractCurseOverrides(ZipArchive zip, string instanceRoot, string? overridesFolder)
    {
        // A missing or blank overrides name falls back to "overrides"; trimming and separator
        // normalisation turn " \overrides\ " into "overrides/".
        if (string.IsNullOrWhiteSpace(overridesFolder)) overridesFolder = "overrides";
        var folder = overridesFolder.Trim().Replace('\\', '/').Trim('/') + "/";
        string root = Path.GetFullPath(instanceRoot);
        Directory.CreateDirectory(root);
        foreach (var entry in zip.Entries)
        {
            string name = entry.FullName.Replace('\\', '/');
            if (!name.StartsWith(folder, StringComparison.OrdinalIgnoreCase)) continue;
            string rel = name[folder.Length..];
            // Directory entries (ending in "/") and the folder entry itself are skipped; their
            // folders are created when a file inside them is extracted.
            if (rel.Length == 0 || name.EndsWith("/", StringComparison.Ordinal)) continue;
            string target = Path.GetFullPath(Path.Combine(instanceRoot, rel.Replace('/', Path.DirectorySeparatorChar)));
            // Entries whose resolved path lands outside the instance root, such as
            // "overrides/../x", are skipped; comparing against root plus a separator stops a
            // sibling folder that shares the root's name prefix from passing.
            if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
            // A failed entry is ignored, and extraction continues with the rest of the archive.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, true);
            }
            catch { }
        }
    }

    // 生成一个不冲突的实例 id
    private static string UniqueInstanceId(string baseId)
    {
        string id = baseId;
        int i = 2;
        // Produces "Modpack-Foo", then "Modpack-Foo-2", "Modpack-Foo-3", checked only against
        // folders that already exist under the versions directory.
        while (Directory.Exists(Path.Combine(Core.VersionsDir, id)))
        {
            id = baseId + "-" + i;
            i++;
        }
        return id;
    }

    private static string SafeName(string text)
    {
        // Removes characters that are invalid in file names: "My:Pack?" becomes "MyPack". A title
        // with nothing left falls back to "CurseForge", including Modrinth packs.
        var clean = string.Join("", text.Split(Path.GetInvalidFileNameChars())).Trim();
        return clean.IsNullOrEmpty() ? "CurseForge" : clean;
    }

    /// <summary>
    /// Leaves Target unset, since nothing was installed.
    /// </summary>
    private static LocalInstallResult Fail(string message) => new() { Ok = false, Message = message };
}
