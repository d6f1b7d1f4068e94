namespace NovaLauncher.Services;

/// <summary>Progress event from a bulk install/download stage.</summary>
public class DownloadProgressInfo
{
    /// <summary>
    /// Expected range is 0..1, but nothing here clamps it.
    /// </summary>
    public double Progress { get; set; }   // 0..1
    public string Step { get; set; } = "";
    public string Detail { get; set; } = "";
}
