/*
 * Holds one process-wide SourceConfig of download base URLs and an auth switch, read from and
 * written to sources.json in the application's base directory. Load replaces Config only when the
 * file exists and deserializes, and Save assigns Config before writing, so the in-memory value
 * changes even if the file write fails.
 */
using System;
using System.IO;
using System.Text.Json;

namespace NovaLauncher.Services
{
    /// <summary>数据源全局配置(持久化)。默认 = BMCLAPI</summary>
    public class SourceConfig
    {
        public string MirrorName { get; set; } = "BMCLAPI (默认)";
        public string ManifestBase { get; set; } = "https://bmclapi2.bangbang93.com";
        public string AssetsBase { get; set; } = "https://bmclapi2.bangbang93.com/assets";
        public string LibrariesBase { get; set; } = "https://libraries.minecraft.net";
        public string FabricMetaBase { get; set; } = "https://bmclapi2.bangbang93.com/fabric-meta";
        public string QuiltMetaBase { get; set; } = "https://meta.quiltmc.org/v3";
        public string OfficialManifestBase { get; set; } = "https://piston-meta.mojang.com";
        public string OfficialAssetsBase { get; set; } = "https://resources.download.minecraft.net";
        public string ForgeMavenBase { get; set; } = "https://bmclapi2.bangbang93.com/maven";
        public string NeoForgeMavenBase { get; set; } = "https://bmclapi2.bangbang93.com/maven";
        public string AuthGuards { get; set; } = "";
        /// <summary>官方会话认证开关。默认开启。</summary>
        public bool UseOfficialAuth { get; set; } = true;
    }

    public static class SourcesService
    {
        /// <summary>
        /// Starts with the initializer defaults, so code that runs before Load, or when the file is
        /// missing, sees these defaults.
        /// </summary>
        public static SourceConfig Config { get; private set; } = new();
        private static readonly string CfgPath = Path.Combine(AppContext.BaseDirectory, "sources.json");

        public static void Load()
        {
            if (!Directory.Exists(AppContext.BaseDirectory)) return;
            // Properties absent from the file keep their initializer defaults. A file that fails
            // to read or parse resets Config to a fresh default instance.
            try
            {
                if (File.Exists(CfgPath))
                {
                    // A file containing literal null leaves Config unchanged.
                    var s = JsonSerializer.Deserialize<SourceConfig>(File.ReadAllText(CfgPath));
                    if (s != null) Config = s;
                }
            }
            catch { Config = new SourceConfig(); }
        }

        public static void Save(SourceConfig cfg)
        {
            Config = cfg;
            // Write errors are silently ignored; callers cannot tell whether the file was saved,
            // but Config is already updated.
            try
            {
                File.WriteAllText(CfgPath, JsonSerializer.Serialize(cfg,
                    new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }
    }
}
