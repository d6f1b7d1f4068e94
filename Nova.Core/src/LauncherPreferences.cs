using System.Text.Json;

namespace Nova.Core;

/// <summary>
/// The launcher's own settings, kept as one JSON file.
/// </summary>
public sealed class LauncherPreferences
{
    public bool StartWithWindows { get; set; }
    public bool MinimizeOnPlay { get; set; } = true;
    public bool RestoreOnGameExit { get; set; } = true;
    public bool CloseToTray { get; set; }
    public bool ClearCacheOnPlay { get; set; }

    /// <summary>
    /// A missing or unreadable file gives the defaults.
    /// </summary>
    public static LauncherPreferences Load(string path)
    {
        try { return JsonSerializer.Deserialize<LauncherPreferences>(File.ReadAllText(path), Format.Json) ?? new(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    /// <summary>
    /// Written whole to a temporary file and moved into place, so a reader never sees half a file.
    /// </summary>
    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(this, Format.Json));
            File.Move(temporary, path, true);
        }
        finally { File.Delete(temporary); }
    }
}

public static class ClientPreferences
{
    /// <summary>
    /// Removes the client's Cache folder, which the client builds again at its next start.
    /// </summary>
    public static void ClearCache(string root)
    {
        var cache = SafePath.Resolve(root, "Cache");
        if (Directory.Exists(cache)) Directory.Delete(cache, true);
    }
}
