/*
 * Keeps recent log lines in a bounded in-memory queue, sends each line to OnLog subscribers and
 * scans it for crash markers. A matching line that passes the throttle goes to NotifyCrash, which
 * records the time and reason and then raises OnCrashHint. Snapshot and Clear take the same lock
 * that Push uses.
 */
using System;
using System.Collections.Generic;

namespace NovaLauncher.Services;

public static class LogBus
{
    /// <summary>
    /// Once more than 2000 lines are held, the oldest are dropped, so the 2001st push evicts the
    /// first line.
    /// </summary>
    private const int BufferCap = 2000;

    public static event Action<string>? OnLog;

    public static event Action<string>? OnCrashHint;

    public static DateTime LastCrashAtUtc { get; private set; }

    private static readonly Queue<string> Buffer = new();

    public static string LastCrashReason { get; private set; } = "";

    public static void NotifyCrash(string reason)
    {
        LastCrashAtUtc = DateTime.UtcNow;
        // A null reason is stored as an empty string, so LastCrashReason is never null.
        LastCrashReason = reason ?? "";
        OnCrashHint?.Invoke(LastCrashReason);
    }

    public static void Push(string line)
    {
        lock (Buffer)
        {
            Buffer.Enqueue(line);
            while (Buffer.Count > BufferCap) Buffer.Dequeue();
        }
        // Subscribers and crash detection run after the buffer lock is released, so a slow handler
        // does not hold up other pushes or snapshots.
        OnLog?.Invoke(line);
        DetectCrash(line);
    }

    public const string LaunchStartTag = "[nova-launch-start]";

    private static DateTime _lastCrashHint;
    private static readonly object CrashHintLock = new();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static void DetectCrash(string line)
    {
        // Contains here is an ordinal, case-sensitive search, and a line with none of these
        // markers returns before taking any lock.
        if (!line.Contains("Game crashed")
            && !line.Contains("Minecraft has crashed")
            && !line.Contains("The game crashed whilst")
            && !line.Contains("hs_err_pid")
            && !line.Contains("A fatal error has been detected")
            && !line.Contains("Crash report saved"))
            return;
        var now = DateTime.UtcNow;
        // Crash hints are throttled to one per three seconds, so a burst of matching lines from a
        // single crash raises only one alert. The check and the set share one lock, so two reader
        // threads cannot both pass.
        lock (CrashHintLock)
        {
            if (now - _lastCrashHint < TimeSpan.FromSeconds(3)) return;
            _lastCrashHint = now;
        }
        NotifyCrash(line);
    }

    public static List<string> Snapshot()
    {
        // Returns a copy, so callers can go through it while other threads keep pushing.
        lock (Buffer) return [.. Buffer];
    }

    public static void Clear()
    {
        lock (Buffer) Buffer.Clear();
    }
}
