/*
 * Keeps the launcher's platform session in static state and calls the platform's HTTP API for
 * sign-in, account and quota reads, the AI model list and chat, code redemption, starter claims
 * and orders. Load restores the token, username, server address and device id from a JSON file in
 * the app data folder, and Save writes them back after a successful sign-in or an address change.
 * Credential calls first pass ValidateCredentialEndpoint and use a client that does not follow
 * redirects. Every other call uses a redirecting client and appends its path to the BaseUrl
 * string. Calls that need an account check HasToken first and send the token as a Bearer header.
 */
using System.IO;
using System.Net.Http;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace NovaLauncher.Services;

/// <summary>Nova 平台客户端：账号、配额、AI 代理、兑换。</summary>
public static class PlatformService
{
    /// <summary>
    /// The NOVA_PLATFORM_URL environment variable wins at startup. Load and ProbeAsync only replace
    /// the value while that variable is unset, while SetBaseUrl replaces it in every case.
    /// </summary>
    public static string BaseUrl { get; private set; } =
        Environment.GetEnvironmentVariable("NOVA_PLATFORM_URL") ?? "https://platform.example:3333";
    /// <summary>
    /// An empty or blank token means signed out, and HasToken tests exactly that.
    /// </summary>
    public static string Token { get; private set; } = "";
    /// <summary>
    /// Set by Load, first from the machine fingerprint and then from a stored value when the
    /// session file has one.
    /// </summary>
    public static string DeviceId { get; private set; } = "";
    public static string Username { get; private set; } = "";
    /// <summary>
    /// Nothing in this class reads it, and Logout resets it to false.
    /// </summary>
    public static bool Offline { get; set; }
    /// <summary>
    /// Only ApplyMe replaces this, and only with a non-empty array, so a response without plans
    /// keeps the previous list.
    /// </summary>
    public static PlatformPlanDto[] Plans { get; private set; } = Array.Empty<PlatformPlanDto>();

    /// <summary>服务端可用模型名列表（key=model 名）。</summary>
    public static List<string> AiModels { get; private set; } = new();
    /// <summary>
    /// LoadModelsAsync sets this to the server's default, or to the first listed model when the
    /// server sends none.
    /// </summary>
    public static string DefaultAiModel { get; private set; } = "";

    /// <summary>UI 最近一次成功读取的平台账号资料。</summary>
    public static PlatformUserDto? CurrentUser { get; private set; }

    /// <summary>UI 最近一次成功读取的平台配额。</summary>
    public static PlatformQuotaDto? Quota { get; private set; }
    public static bool HasToken => !string.IsNullOrWhiteSpace(Token);

    /// <summary>
    /// Reading is case-insensitive, so "Token" and "token" both bind. Anonymous request bodies are
    /// written in camelCase, and null properties are left out.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };
    /// <summary>
    /// Serializes the session-file writes done by Save within this process.
    /// </summary>
    private static readonly object FileLock = new();

    private static string SessionPath => Path.Combine(SettingsService.AppDataDir, "platform-session.json");

    /// <summary>
    /// Builds one of the two shared clients, which differ only in whether redirects are followed.
    /// </summary>
    private static HttpClient CreateHttpClient(bool allowRedirects)
    {
        var handler = new HttpClientHandler
        {
            AutomaticDecompression = DecompressionCompat.All,
            AllowAutoRedirect = allowRedirects,
            ServerCertificateCustomValidationCallback = (req, cert, chain, errors) =>
            {
                var host = req.RequestUri?.Host ?? "";
                if (host == "localhost" || host == "127.0.0.1" || host == "::1") return true;
                return errors == SslPolicyErrors.None;
            }
        };
        var client = new HttpClient(handler);
        // When a request exceeds 140 seconds, HttpClient throws TaskCanceledException, which the
        // sign-in and chat methods turn into their timeout messages.
        client.Timeout = TimeSpan.FromSeconds(140);
        client.DefaultRequestHeaders.UserAgent.ParseAdd("NovaLauncher/" + AppInfo.Version);
        return client;
    }

    /// <summary>
    /// Both clients are created lazily on first use and then reused. Because CredentialHttp does
    /// not follow redirects, a 3xx answer to a sign-in POST comes back as a non-success response,
    /// and ReadAuthResponse reports it as an HTTP status error.
    /// </summary>
    private static HttpClient Http => _http ??= CreateHttpClient(true);
    private static HttpClient _http;
    private static HttpClient CredentialHttp => _credentialHttp ??= CreateHttpClient(false);
    private static HttpClient _credentialHttp;

    /// <summary>从磁盘恢复会话。</summary>
    public static void Load()
    {
        // Computed before the file is read, so DeviceId is set even when there is no session file
        // or reading it fails.
        DeviceId = ComputeDeviceId();
        try
        {
            if (!File.Exists(SessionPath)) return;
            // Any read or parse exception is swallowed by the empty catch, leaving the defaults in
            // place.
            var s = JsonSerializer.Deserialize<PlatformSession>(File.ReadAllText(SessionPath), Json);
            if (s is null) return;
            Token = s.Token;
            Username = s.Username;
            // A stored address is adopted only if it is absolute, its host is not example.com, and
            // the environment variable is unset.
            if (!string.IsNullOrWhiteSpace(s.BaseUrl) && Uri.TryCreate(s.BaseUrl, UriKind.Absolute, out var su)
                && !string.Equals(su.Host, "example.com", StringComparison.OrdinalIgnoreCase)
                && string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("NOVA_PLATFORM_URL")))
                BaseUrl = s.BaseUrl;
            // A stored device id takes priority over the freshly computed fingerprint.
            if (!string.IsNullOrWhiteSpace(s.DeviceId)) DeviceId = s.DeviceId;
        }
        catch { }
    }

    /// <summary>手动设置平台服务器地址。</summary>
    public static void SetBaseUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        BaseUrl = url.Trim().TrimEnd('/');
        Save();
    }

    /// <summary>探测可用的前端端口。尝试每个端口，第一个返回 ok 的即为服务器。</summary>
    public static async Task<bool> ProbeAsync(TimeSpan? timeout = null)
    {
        // Only an address whose host is example.com triggers port probing. With the environment
        // variable set, or any other valid host, the method returns true without any network call,
        // and an unparsable BaseUrl returns false.
        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("NOVA_PLATFORM_URL"))) return true;
        try { _ = new Uri(BaseUrl); } catch { return false; }
        if (!string.Equals(new Uri(BaseUrl).Host, "example.com", StringComparison.OrdinalIgnoreCase)) return true;
        var scheme = new Uri(BaseUrl).Scheme;
        var host = new Uri(BaseUrl).Host;
        var wait = timeout ?? TimeSpan.FromSeconds(2.5);
        // Every port in FrontPorts is probed in parallel at /healthz, each with its own timeout
        // (2.5 s by default). A port counts only when it returns a 2xx status and a body that
        // trims to "ok".
        var tasks = FrontPorts.Select(async p =>
        {
            try
            {
                using var cts = new CancellationTokenSource(wait);
                var url = $"{scheme}://{host}:{p}/healthz";
                using var resp = await Http.GetAsync(url, cts.Token);
                var txt = await resp.Content.ReadAsStringAsync(cts.Token);
                if (resp.IsSuccessStatusCode && txt.Trim() == "ok")
                    return $"{scheme}://{host}:{p}";
            }
            catch { }
            return null;
        });
        // WhenAll waits for every probe, and FirstOrDefault picks by FrontPorts order, not by
        // which probe answered first. If 8443 and 8080 both answer, 8443 is chosen.
        var results = await Task.WhenAll(tasks);
        var found = results.FirstOrDefault(x => !string.IsNullOrEmpty(x));
        if (found is null) return false;
        // The found address has no trailing path, and it is saved only when it differs from the
        // current one.
        if (!string.Equals(found, BaseUrl, StringComparison.OrdinalIgnoreCase))
        {
            BaseUrl = found;
            Save();
        }
        return true;
    }

    /// <summary>
    /// The order of this list is the priority used by ProbeAsync.
    /// </summary>
    private static readonly string[] FrontPorts = ["3333", "8443", "2053", "2096", "8080"];

    /// <summary>
    /// Writes all four session fields together. Write failures are ignored, so the in-memory state
    /// stays correct even when the file is not updated.
    /// </summary>
    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(SettingsService.AppDataDir);
            var session = new PlatformSession { Token = Token, DeviceId = DeviceId, Username = Username, BaseUrl = BaseUrl };
            lock (FileLock) File.WriteAllText(SessionPath, JsonSerializer.Serialize(session, Json));
        }
        catch { }
    }

    /// <summary>机器设备指纹（与平台 DeviceID 规则一致的 SHA256）。</summary>
    private static string ComputeDeviceId()
    {
        // Reads MachineGuid from HKLM and falls back to the machine name when it is missing. It
        // then hashes "guid|machine|NovaLauncher" with SHA-256 and returns 64 lowercase hex
        // characters.
        string g = "";
        try
        {
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            g = k?.GetValue("MachineGuid")?.ToString() ?? "";
        }
        catch { }
        if (string.IsNullOrWhiteSpace(g)) g = Environment.MachineName;
        var raw = $"{g}|{Environment.MachineName}|NovaLauncher";
        using var sha = System.Security.Cryptography.SHA256.Create();
        return HexCompat.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();
    }

    public static void OpenUrl(string url)
    {
        // Opens the URL through the shell, and any failure is ignored.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }

    public static void Logout()
    {
        // Clears the account state and deletes the session file. DeviceId, BaseUrl, Plans and the
        // model list stay in memory.
        Token = ""; Username = "";
        CurrentUser = null;
        Quota = null;
        Offline = false;
        try { File.Delete(SessionPath); } catch { }
    }

    private static StringContent JsonBody(object o) =>
        new(JsonSerializer.Serialize(o, Json), Encoding.UTF8, "application/json");

    /// <summary>
    /// Returns an empty string and sets baseUri on success. Otherwise it returns a user-facing
    /// message and leaves baseUri null. The address must be absolute http or https, its host must
    /// not be example.com, and plain http is allowed only for a loopback address.
    /// </summary>
    private static string ValidateCredentialEndpoint(out Uri baseUri)
    {
        baseUri = null!;
        if (!Uri.TryCreate(BaseUrl, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            return "平台服务器地址无效，请在配置中设置 NOVA_PLATFORM_URL。";
        if (string.Equals(uri.Host, "example.com", StringComparison.OrdinalIgnoreCase))
            return "平台服务器尚未配置，无法登录。请设置 NOVA_PLATFORM_URL 为 Nova 平台的 HTTPS 地址。";
        var isLoopback = uri.IsLoopback;
        if (uri.Scheme != Uri.UriSchemeHttps && !isLoopback)
            return "为保护账号安全，远程平台登录仅允许 HTTPS。";
        baseUri = new Uri(uri.GetLeftPart(UriPartial.Authority).TrimEnd('/'));
        return "";
    }

    /// <summary>
    /// The order of checks decides which message the user sees. A non-success status comes first,
    /// using the server's error or the HTTP code. An unparsable body comes next, then an ok answer
    /// with no token, and finally an unsuccessful answer with no error, which gets a default
    /// message. A 502 with an HTML body therefore reports "HTTP 502".
    /// </summary>
    private static async Task<PlatformAuthResult> ReadAuthResponse(HttpResponseMessage response, bool requireToken = true)
    {
        var body = await response.Content.ReadAsStringAsync();
        PlatformAuthResult? parsed = null;
        try
        {
            parsed = JsonSerializer.Deserialize<PlatformAuthResult>(body, Json);
        }
        catch (JsonException)
        {
            // 平台或前置代理不会总是返回 JSON；不要把框架异常原样抛给用户。
        }
        if (!response.IsSuccessStatusCode)
            return new PlatformAuthResult { Error = !string.IsNullOrWhiteSpace(parsed?.Error) ? parsed!.Error : $"服务器返回 HTTP {(int)response.StatusCode}，请检查服务器地址或稍后重试。" };
        if (parsed is null)
            return new PlatformAuthResult { Error = "服务器返回了无法识别的登录响应，请检查服务端版本。" };
        // SendEmailCodeAsync passes requireToken false, because that endpoint succeeds without
        // issuing a token.
        if (requireToken && parsed.Ok && string.IsNullOrWhiteSpace(parsed.Token))
            return new PlatformAuthResult { Error = "服务器未返回登录凭据，请检查服务端认证配置。" };
        if (!parsed.Ok && string.IsNullOrWhiteSpace(parsed.Error))
            parsed.Error = "登录失败，请检查用户名和密码，或联系平台管理员。";
        return parsed;
    }

    /// <summary>
    /// Only a successful result that carries a token changes state. A missing user keeps the
    /// previous username, and Save persists the new token.
    /// </summary>
    private static void ApplyAuth(PlatformAuthResult r)
    {
        if (!r.Ok || string.IsNullOrWhiteSpace(r.Token)) return;
        Token = r.Token;
        Username = r.User?.Username ?? Username;
        CurrentUser = r.User;
        Quota = r.User?.Quota;
        Save();
    }

    /// <summary>
    /// Posts the credentials with DeviceId and applies a successful result to the session before
    /// returning it.
    /// </summary>
    public static async Task<PlatformAuthResult> LoginAsync(string username, string password)
    {
        var endpointError = ValidateCredentialEndpoint(out var endpoint);
        if (endpointError.Length > 0) return new PlatformAuthResult { Error = endpointError };
        try
        {
            using var resp = await CredentialHttp.PostAsync(new Uri(endpoint, "/api/auth/login"),
                JsonBody(new { username, password, device = DeviceId }));
            var r = await ReadAuthResponse(resp);
            ApplyAuth(r);
            return r;
        }
        catch (TaskCanceledException)
        {
            return new PlatformAuthResult { Error = "连接平台超时，请检查网络或服务器状态后重试。" };
        }
        catch (Exception ex) { return new PlatformAuthResult { Error = "连接服务器失败：" + ex.Message }; }
    }

    /// <summary>
    /// Requests a verification code and leaves the session untouched whatever the result.
    /// </summary>
    public static async Task<PlatformAuthResult> SendEmailCodeAsync(string email)
    {
        var endpointError = ValidateCredentialEndpoint(out var endpoint);
        if (endpointError.Length > 0) return new PlatformAuthResult { Error = endpointError };
        try
        {
            using var resp = await CredentialHttp.PostAsync(new Uri(endpoint, "/api/auth/email-code"), JsonBody(new { email }));
            return await ReadAuthResponse(resp, requireToken: false);
        }
        catch (TaskCanceledException)
        {
            return new PlatformAuthResult { Error = "连接平台超时，请检查网络或服务器状态后重试。" };
        }
        catch (Exception ex) { return new PlatformAuthResult { Error = "连接服务器失败：" + ex.Message }; }
    }

    /// <summary>
    /// Same flow as LoginAsync, with the email and code added to the body, so a successful
    /// registration also signs in.
    /// </summary>
    public static async Task<PlatformAuthResult> RegisterAsync(string username, string password, string email, string code)
    {
        var endpointError = ValidateCredentialEndpoint(out var endpoint);
        if (endpointError.Length > 0) return new PlatformAuthResult { Error = endpointError };
        try
        {
            using var resp = await CredentialHttp.PostAsync(new Uri(endpoint, "/api/auth/register"),
                JsonBody(new { username, password, email, code, device = DeviceId }));
            var r = await ReadAuthResponse(resp);
            ApplyAuth(r);
            return r;
        }
        catch (TaskCanceledException)
        {
            return new PlatformAuthResult { Error = "连接平台超时，请检查网络或服务器状态后重试。" };
        }
        catch (Exception ex) { return new PlatformAuthResult { Error = "连接服务器失败：" + ex.Message }; }
    }

    /// <summary>用邮件中的短效 API Key 登录（跳过密码设置）。服务端验证后返回 JWT。</summary>
    public static async Task<PlatformAuthResult> LoginWithKeyAsync(string apiKey)
    {
        var endpointError = ValidateCredentialEndpoint(out var endpoint);
        if (endpointError.Length > 0) return new PlatformAuthResult { Error = endpointError };
        try
        {
            using var resp = await CredentialHttp.PostAsync(new Uri(endpoint, "/api/auth/apikey"),
                JsonBody(new { apiKey, device = DeviceId }));
            var r = await ReadAuthResponse(resp);
            ApplyAuth(r);
            return r;
        }
        catch (TaskCanceledException)
        {
            return new PlatformAuthResult { Error = "连接平台超时，请检查网络或服务器状态后重试。" };
        }
        catch (Exception ex) { return new PlatformAuthResult { Error = "连接服务器失败：" + ex.Message }; }
    }

    /// <summary>
    /// Never throws on a bad body: a null or unparsable body yields a new T instead.
    /// </summary>
    private static async Task<T> ReadJson<T>(HttpResponseMessage resp) where T : new()
    {
        var body = await resp.Content.ReadAsStringAsync();
        try { return JsonSerializer.Deserialize<T>(body, Json) ?? new T(); }
        catch { return new T(); }
    }

    /// <summary>
    /// An unsuccessful response changes nothing. The top-level quota is preferred over the copy
    /// inside user.
    /// </summary>
    private static void ApplyMe(PlatformMeDto r)
    {
        if (!r.Ok) return;
        CurrentUser = r.User;
        Quota = r.Quota ?? r.User?.Quota;
        Username = r.User?.Username ?? Username;
        if (r.Plans is { Length: > 0 }) Plans = r.Plans;
    }

    public static async Task<PlatformMeDto> RefreshAsync()
    {
        if (!HasToken) return new PlatformMeDto { Error = "未登录" };
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, BaseUrl + "/api/me");
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Token);
            using var resp = await Http.SendAsync(req);
            var r = await ReadJson<PlatformMeDto>(resp);
            // An unsuccessful response with an error is returned without touching the session. One
            // without an error still goes to ApplyMe, which ignores it.
            if (!r.Ok && !string.IsNullOrEmpty(r.Error)) return r;
            ApplyMe(r);
            return r;
        }
        catch (Exception ex) { return new PlatformMeDto { Error = "连接服务器失败：" + ex.Message }; }
    }

    /// <summary>
    /// Needs no token. Blank names are dropped and duplicates are removed in first-seen order, so
    /// ["a","","b","a"] becomes ["a","b"], with "a" as the default when the server sends none.
    /// </summary>
    public static async Task<(bool ok, string error)> LoadModelsAsync()
    {
        try
        {
            using var resp = await Http.GetAsync(BaseUrl + "/api/ai/models");
            var r = await ReadJson<PlatformModelsDto>(resp);
            if (r.Ok && r.Models is { Length: > 0 })
            {
                AiModels = r.Models.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToList();
                DefaultAiModel = string.IsNullOrWhiteSpace(r.DefaultModel) ? AiModels[0] : r.DefaultModel;
                return (true, "");
            }
            // An empty or missing model list also lands here, with the server's error or a generic
            // message.
            return (false, r.Error ?? "无法获取模型列表");
        }
        catch (Exception ex) { return (false, "连接服务器失败：" + ex.Message); }
    }

    /// <summary>
    /// Null log and model are sent as empty strings, and the history tuples become role/content
    /// objects. Every path returns a non-null result.
    /// </summary>
    public static async Task<PlatformChatResult?> ChatAsync(string question, string? log,
        List<(string role, string content)> history, string? model = null)
    {
        if (!HasToken) return new PlatformChatResult { Error = "请先登录 Nova 账号" };
        try
        {
            var body = new
            {
                question,
                log = log ?? "",
                model = model ?? "",
                history = history.Select(h => new { role = h.role, content = h.content }).ToArray()
            };
            using var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/ai/chat")
            {
                Content = JsonBody(body)
            };
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Token);
            using var resp = await Http.SendAsync(req);
            var txt = await resp.Content.ReadAsStringAsync();
            PlatformChatResult? r = null;
            try { r = JsonSerializer.Deserialize<PlatformChatResult>(txt, Json); } catch { }
            if (r is null) return new PlatformChatResult { Error = "服务器返回异常" };
            // Quota is updated only on success, and it keeps its old value when the response
            // carries none.
            if (r.Ok) Quota = r.Quota ?? Quota;
            return r;
        }
        catch (TaskCanceledException) { return new PlatformChatResult { Error = "AI 响应超时，请稍后重试" }; }
        catch (Exception ex) { return new PlatformChatResult { Error = "连接服务器失败：" + ex.Message }; }
    }

    /// <summary>兑换兑换码，返回 (成功, 错误)。</summary>
    public static async Task<(bool ok, string error)> RedeemAsync(string code)
    {
        if (!HasToken) return (false, "请先登录");
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/redeem")
            { Content = JsonBody(new { code }) };
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Token);
            using var resp = await Http.SendAsync(req);
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            if (root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            {
                if (root.TryGetProperty("user", out var u) && u.TryGetProperty("quota", out var q))
                    Quota = JsonSerializer.Deserialize<PlatformQuotaDto>(q.GetRawText(), Json) ?? Quota;
                return (true, "");
            }
            var err = root.TryGetProperty("error", out var e) ? (e.GetString() ?? "兑换失败") : "兑换失败";
            return (false, err);
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>当前设备领取一次免费体验配额。</summary>
    public static async Task<(bool ok, string error)> ClaimStarterAsync()
    {
        if (!HasToken) return (false, "请先登录");
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/plan/starter")
            { Content = JsonBody(new { device = DeviceId }) };
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Token);
            using var resp = await Http.SendAsync(req);
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            if (root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            {
                if (root.TryGetProperty("user", out var u) && u.TryGetProperty("quota", out var q))
                    Quota = JsonSerializer.Deserialize<PlatformQuotaDto>(q.GetRawText(), Json) ?? Quota;
                return (true, "");
            }
            var err = root.TryGetProperty("error", out var e) ? (e.GetString() ?? "领取失败") : "领取失败";
            return (false, err);
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>创建订单；免费直接到账，否则返回支付二维码 URL（订阅可能返回联系方式）。</summary>
    public static async Task<PlatformOrderResult> CreateOrderAsync(string kind, string plan, long tokens, long amountCents, string provider)
    {
        if (!HasToken) return new PlatformOrderResult { Error = "请先登录" };
        try
        {
            var body = new { kind, plan, tokens, amountCents, provider };
            using var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/orders")
            { Content = JsonBody(body) };
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Token);
            using var resp = await Http.SendAsync(req);
            var txt = await resp.Content.ReadAsStringAsync();
            var env = JsonSerializer.Deserialize<PlatformOrderEnvelope>(txt, Json);
            if (env is null) return new PlatformOrderResult { Error = "服务器返回异常" };
            return new PlatformOrderResult
            {
                Ok = env.Ok, Error = env.Error, OrderId = env.Order?.Id,
                PayUrl = env.PayUrl, Qr = env.Qr, Manual = env.Manual, Free = env.Free,
                Notice = env.Notice, AmountCents = env.Order?.AmountCents ?? amountCents,
                Status = env.Order?.Status
            };
        }
        catch (Exception ex) { return new PlatformOrderResult { Error = ex.Message }; }
    }

    /// <summary>
    /// The order id is escaped before it goes into the path. Only status, id and amount are copied,
    /// and a missing order gives an amount of 0.
    /// </summary>
    public static async Task<PlatformOrderResult> GetOrderAsync(string orderId)
    {
        if (!HasToken) return new PlatformOrderResult { Error = "请先登录" };
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, BaseUrl + "/api/orders/" + Uri.EscapeDataString(orderId));
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Token);
            using var resp = await Http.SendAsync(req);
            var txt = await resp.Content.ReadAsStringAsync();
            var env = JsonSerializer.Deserialize<PlatformOrderEnvelope>(txt, Json);
            if (env is null) return new PlatformOrderResult { Error = "服务器返回异常" };
            return new PlatformOrderResult
            {
                Ok = env.Ok, Error = env.Error, OrderId = env.Order?.Id,
                Status = env.Order?.Status, AmountCents = env.Order?.AmountCents ?? 0
            };
        }
        catch (Exception ex) { return new PlatformOrderResult { Error = ex.Message }; }
    }
}
