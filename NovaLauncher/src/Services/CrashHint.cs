namespace NovaLauncher.Services
{
    /// <summary>崩溃提示</summary>
    public record CrashHint(string Title, string Detail, string Solution, bool ModRelated);
}
