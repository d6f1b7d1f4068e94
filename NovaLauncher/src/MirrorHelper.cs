using NovaLauncher.Services;

public static class MirrorHelper
{
    public static string ToMirror(string url)
    {
        var cfg = SourcesService.Config;

        // Null passes through unchanged; the config is read first, so a null URL still touches
        // SourcesService.Config.
        if (url == null) return url;

        // 版本清单 + 资产索引
        if (url.Contains("piston-meta.mojang.com") || url.Contains("launchermeta.mojang.com"))
            return url
                .Replace("https://piston-meta.mojang.com", cfg.ManifestBase)
                .Replace("https://launchermeta.mojang.com", cfg.ManifestBase);

        // 资源文件
        if (url.Contains("resources.download.minecraft.net"))
            return url.Replace("https://resources.download.minecraft.net", cfg.AssetsBase);

        // Fabric
        if (url.Contains("meta.fabricmc.net"))
            return url.Replace("https://meta.fabricmc.net", cfg.FabricMetaBase);

        // 原版库
        if (url.Contains("libraries.minecraft.net"))
            return url.Replace("https://libraries.minecraft.net", cfg.LibrariesBase);

        // Forge
        if (url.Contains("maven.minecraftforge.net"))
            return url.Replace("https://maven.minecraftforge.net", cfg.ForgeMavenBase);

        // NeoForge
        if (url.Contains("maven.neoforged.net/releases/org/neoforged"))
            return url.Replace("https://maven.neoforged.net/releases/org/neoforged",
                cfg.NeoForgeMavenBase + "/org/neoforged");

        // Only the first matching host is rewritten; URLs for any other host are returned exactly
        // as given.
        return url;
    }
}
