using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
namespace NovaLauncher.Services;
/// <summary>A single shared HttpClient so we reuse connections (keep-alive) — important when fetching many files.</summary>
public static class Http
{
    public static readonly HttpClient Client = CreateClient();
    /// <summary>
    /// The overall timeout is infinite so long file downloads are not cut off; only connecting is
    /// limited, to 12 seconds.
    /// </summary>
    private static HttpClient CreateClient() { var c = new HttpClient(new SocketsHttpHandler { AutomaticDecompression = DecompressionCompat.All, ConnectTimeout = TimeSpan.FromSeconds(12), PooledConnectionLifetime = TimeSpan.FromMinutes(10) }) { Timeout = Timeout.InfiniteTimeSpan }; c.DefaultRequestHeaders.UserAgent.ParseAdd("NovaLauncher/1.0"); return c; }
}
