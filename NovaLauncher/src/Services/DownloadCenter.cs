/*
 * Keeps one shared snapshot of the current download's progress. Report replaces it under a lock
 * and Finish resets it to an inactive default, and both raise Changed outside the lock. Report
 * drops minor updates: a report goes through only if it is failed, the title or stage changed,
 * progress moved by at least 0.01, or 250 ms have passed.
 */
using System;

namespace NovaLauncher.Services;

public static class DownloadCenter
{
    public static event Action? Changed;
    private static readonly object Sync = new();
    private static Snapshot _current = new();
    private static DateTime _lastAt = DateTime.MinValue;
    private static double _lastProgress = -1;

    public static Snapshot Current { get { lock (Sync) return _current; } }
    public static void Report(string title, string stage, double progress, bool failed = false)
    {
        var now = DateTime.UtcNow;
        lock (Sync)
        {
            var clamped = MathCompat.Clamp(progress, 0, 1);
            bool stageChanged = _current.Stage != (stage ?? "") || _current.Title != (title ?? "");
            // With the same stage, 0.500 then 0.505 after 100 ms is dropped, but at 300 ms it is
            // published.
            if (!failed && !stageChanged && Math.Abs(clamped - _lastProgress) < 0.01 && (now - _lastAt).TotalMilliseconds < 250)
                return;
            _current = new Snapshot { Active = true, Title = title ?? "", Stage = stage ?? "", Progress = clamped, Failed = failed };
            _lastAt = now;
            _lastProgress = clamped;
        }
        Changed?.Invoke();
    }
    public static void Finish()
    {
        lock (Sync)
        {
            _current = new Snapshot();
            // Because -1 is at least 1 away from any clamped value, the next Report always
            // publishes.
            _lastProgress = -1;
        }
        Changed?.Invoke();
    }
    public sealed class Snapshot { public bool Active { get; init; } public string Title { get; init; } = ""; public string Stage { get; init; } = ""; public double Progress { get; init; } public bool Failed { get; init; } }
}
