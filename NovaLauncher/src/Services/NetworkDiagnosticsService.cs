using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace NovaLauncher.Services;

/// <summary>服务器连接诊断：DNS、Ping 与 TCP 端口连通性。</summary>
public static class NetworkDiagnosticsService
{
    public static (string Host, int Port) ParseAddress(string? input, int defaultPort = 25565)
    {
        var raw = (input ?? "").Trim();
        if (raw.IsNullOrEmpty()) return ("", defaultPort);

        // 支持 [IPv6]:25565 / host:25565 / host
        var lastColon = raw.LastIndexOf(':');
        // The colon must not be the first or last character, so ":25565" and "host:" keep the
        // whole input with the default port. With several colons the port counts only after a
        // bracketed host, so a plain IPv6 address keeps its last group.
        if (lastColon > 0 && lastColon < raw.Length - 1 &&
            (raw.IndexOf(':') == lastColon || raw[lastColon - 1] == ']') &&
            int.TryParse(raw[(lastColon + 1)..], out var parsedPort))
        {
            var hostPart = raw[..lastColon].Trim('[', ']');
            return (hostPart, parsedPort);
        }
        return (raw, defaultPort);
    }

    public static async Task<string> DiagnoseAsync(string? address, CancellationToken ct = default)
    {
        var (host, port) = ParseAddress(address);
        if (host.IsNullOrEmpty()) return "请输入服务器地址，例如 127.0.0.1:25565";

        var sb = new StringBuilder();
        sb.AppendLine($"目标：{host}:{port}");

        // DNS
        var sw = Stopwatch.StartNew();
        try
        {
            var ips = await Dns.GetHostAddressesAsync(host, ct);
            sw.Stop();
            sb.AppendLine($"DNS：{ips.Length} 个地址，耗时 {sw.ElapsedMilliseconds} ms");
            if (ips.Length == 0) sb.AppendLine("DNS 未解析到地址，请检查域名。");
        }
        catch (Exception ex)
        {
            sb.AppendLine($"DNS 解析失败：{ex.Message}");
        }

        // Ping（部分服务器禁 ping，失败不阻断 TCP）
        try
        {
            using var ping = new Ping();
            // Times out after 2500 ms. Does not take ct, so cancellation only takes effect at the
            // TCP step.
            var reply = await ping.SendPingAsync(host, 2500);
            if (reply.Status == IPStatus.Success)
                sb.AppendLine($"Ping：{reply.RoundtripTime} ms（越低越好）");
            else
                sb.AppendLine($"Ping：{reply.Status}（可能被服务器防火墙拦截）");
        }
        catch (Exception ex)
        {
            sb.AppendLine($"Ping 失败：{ex.Message}");
        }

        // TCP 连通
        try
        {
            sw.Restart();
            using var client = new TcpClient();
            // WaitAsync puts a 5 s cap on the connect and raises TimeoutException, which the catch
            // reports like any other failure.
            await client.ConnectAsync(host, port, ct).AsTask().WaitAsync(TimeSpan.FromSeconds(5), ct);
            sw.Stop();
            sb.AppendLine($"TCP {port}：连接成功，耗时 {sw.ElapsedMilliseconds} ms");
        }
        catch (Exception ex)
        {
            sb.AppendLine($"TCP {port}：连接失败（{ex.Message}）");
            sb.AppendLine("建议：确认服务器已开启、端口正确、防火墙/路由器未拦截。");
        }

        sb.AppendLine();
        sb.AppendLine("提示：游戏内卡顿不一定是网络问题；可在设置里开启启动加速并检查内存/Java。");
        // TrimEnd removes the final newline.
        return sb.ToString().TrimEnd();
    }
}
