/*
 * Holds one crash-analysis outcome: a summary, causes, suggestions, fix counts and the log key,
 * plus flags for AI or cache origin.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NovaLauncher.Services;

/// <summary>崩溃分析结果</summary>
public sealed class CrashAiResult
{
    /// <summary>
    /// Ok starts true; Error carries the failure text when analysis fails.
    /// </summary>
    public bool   Ok           { get; set; } = true;
    public bool   FromAi       { get; set; }
    public bool   FromCache    { get; set; }
    public string Summary      { get; set; } = "";
    public List<string> Causes       { get; set; } = new();
    public List<string> Suggestions  { get; set; } = new();
    public bool   AutoFixable  { get; set; }
    public int    FixableCount { get; set; }
    public string LogKey       { get; set; } = "";
    public DateTime At         { get; set; } = DateTime.Now;
    public string? Error       { get; set; }

    /// <summary>
    /// A display label for where the analysis came from.
    /// </summary>
    public string SourceText => FromAi ? "平台 AI" : "本地规则";

    /// <summary>A shallow copy, so a cached result can be handed out with its own flags.</summary>
    public CrashAiResult Copy() => (CrashAiResult)MemberwiseClone();
}
