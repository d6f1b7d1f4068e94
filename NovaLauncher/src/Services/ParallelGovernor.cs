using System.Collections.Concurrent;
using System.Net;

namespace NovaLauncher.Services;

public static class ParallelGovernor
{
    private const int MinLimit = 1;
    private const int StartLimit = 4;
    private const int MaxLimit = 8;
    private const int ThrottleCapSeconds = 300;

    // 标准库 static 成员 + 实例字段: 无 WaitOne/ThreadSleep, 只做整数运算与时间戳写入。
    private static readonly ConcurrentDictionary<string, HostState> Hosts =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>每主机当前许可数快照。</summary>
    public static int LimitFor(string url)
    {
        var s = StateFor(url);
        // Locking the per-host object keeps reads consistent with the multi-field updates made
        // under the same lock.
        lock (s) { return s.Limit; }
    }

    // 每主机独立状态: 一个镜像站限流不影响另一个。纯数据, 无阻塞原语。
    private class HostState
    {
        public int Limit = StartLimit;      // 当前并行许可数
        public int Streak;                  // 连续成功次数
        public int Throttles;               // 最近连续限流次数
        public DateTime CooldownUntil;      // UTC 时刻; 默认最小, 未冷却
    }

    private static HostState StateFor(string url)
    {
        var h = HostOf(url);
        // URLs with no parsable host share one "*" entry, so they all throttle and cool down
        // together.
        return String.IsNullOrEmpty(h) ? Hosts.GetOrAdd("*", _ => new HostState()) : Hosts.GetOrAdd(h, _ => new HostState());
    }

    /// <summary>该主机是否处于冷却 + 还要等多久 (反复限流时指数退避, 上限 5 分钟)。</summary>
    public static bool IsCoolingDown(string url, out double waitSeconds)
    {
        var s = StateFor(url);
        lock (s)
        {
            // A negative value means the cooldown has passed. The DateTime.MinValue default always
            // gives a large negative value.
            var wait = (s.CooldownUntil - DateTime.UtcNow).TotalSeconds;
            if (wait > 0) { waitSeconds = wait; return true; }
            waitSeconds = 0;
            return false;
        }
    }

    public static void ReportSuccess(string url)
    {
        var s = StateFor(url);
        lock (s)
        {
            // Any success lifts the cooldown at once, but the throttle count is not reset, so the
            // next throttle still backs off from the earlier level.
            s.CooldownUntil = DateTime.MinValue;
            s.Streak++;
            // 每连续 8 次成功, 放宽 1 个并行 (上限 MaxLimit 保底不打爆对方)。
            if (s.Streak >= 8)
            {
                s.Streak = 0;
                s.Limit = Math.Min(MaxLimit, s.Limit + 1);
            }
        }
    }

    public static void ReportThrottled(string url)
    {
        var s = StateFor(url);
        lock (s)
        {
            s.Streak = 0;
            // Capping the count at 4 stops the backoff exponent from growing without bound under
            // repeated throttling.
            s.Throttles = Math.Min(4, s.Throttles + 1);
            // Halve on each throttle but keep at least one slot: 8 -> 4 -> 2 -> 1 -> 1.
            s.Limit = Math.Max(MinLimit, s.Limit / 2);
            // 指数退避: 30s / 60s / 2min / 4min, 上限 5 分钟。
            var seconds = Math.Min(ThrottleCapSeconds, 30 * Math.Pow(2, s.Throttles - 1));
            // Throttles 1..4 gives 30, 60, 120 and 240 s. Throttles is capped at 4, so the 300 s cap
            // is never reached.
            s.CooldownUntil = DateTime.UtcNow.AddSeconds(seconds);
        }
    }

    /// <summary>按 HTTP 状态码报告: 429/503 视作限速; 2xx 视作成功。</summary>
    public static void Report(string url, int statusCode)
    {
        // Status codes other than 429, 503 and 2xx change no state at all, including streaks and
        // cooldown.
        if (statusCode is (int)HttpStatusCode.TooManyRequests or (int)HttpStatusCode.ServiceUnavailable)
            ReportThrottled(url);
        else if (statusCode is >= 200 and < 300)
            ReportSuccess(url);
    }

    public static string HostOf(string? url)
    {
        // Null, relative or malformed URLs throw in the Uri constructor. They are mapped to an
        // empty host instead of failing the caller.
        try { return new Uri(url!).Host; } catch { return ""; }
    }
}
