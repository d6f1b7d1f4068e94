/*
 * Push forwards a download step, progress value, detail and error flag to any Handler subscribers.
 */
using System;

namespace NovaLauncher.Services;

public static class DownloadBus
{
    public static event Action<string, double, string, bool>? Handler;

    public static void Push(string step, double p, string detail, bool error = false) =>
        Handler?.Invoke(step, p, detail, error);
}
