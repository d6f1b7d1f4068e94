using System.IO;
using Nova.Core;

namespace Nova.Launcher;

/// <summary>
/// The configuration JSON that the build embeds (Config/launcher.json unless the build is given
/// another with -p:NovaConfiguration=…).
/// </summary>
static class BundledConfiguration
{
    public static string Read()
    {
        using var stream = typeof(BundledConfiguration).Assembly.GetManifestResourceStream("Nova.Launcher.Configuration")
            ?? throw new InvalidDataException("Нет встроенной конфигурации");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}

/// <summary>
/// The xdelta tool that the build embeds when given one with -p:NovaXdelta=….
/// </summary>
static class BundledTools
{
    /// <summary>
    /// Its path under LocalAppData; without an embedded tool, a path that does not exist, so the
    /// updater downloads whole files instead of patches.
    /// </summary>
    public static string ExtractXdelta()
    {
        using var stream = typeof(BundledTools).Assembly.GetManifestResourceStream("Nova.Tools.xdelta3");
        return stream is null ? "" : EmbeddedTool.Extract(stream, "xdelta3.exe");
    }
}
