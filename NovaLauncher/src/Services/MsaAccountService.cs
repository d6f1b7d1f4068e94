/*
 * Signs a Microsoft account into Minecraft with the OAuth device-code grant, then keeps that
 * stored session usable. BeginDeviceLogin gets a device code and a user code. PollDeviceLogin then
 * polls the token endpoint until the user finishes in the browser. ExchangeMcToken turns the
 * Microsoft token into an Xbox Live token, then an XSTS token, then a Minecraft token and profile,
 * and builds a new Account. TryRefreshAsync and VerifySessionAsync later run the same exchange on
 * an existing Account from its refresh token, one refresh per account Id at a time through a
 * static gate table. Progress text goes out through OnStatus.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text;
using System.Net.Http.Headers;
using NovaLauncher.Models;

namespace NovaLauncher.Services;

/// <summary>
/// 微软账号登录：
/// 1) 默认使用内置的官方 Minecraft Launcher Client ID
///    （00000000402b5328），走旧版设备码流程，RPS 票据 =
///    t=&lt;AccessToken&gt;，device 端点 login.live.com/oauth20_connect.srf，
///    scope 固定为 service::user.auth.xboxlive.com::MBI_SSL，
///    Xbox 前缀为 "t="。
/// 2) 若在设置或源配置中填写了自定义 Client ID，则切换到
///    Microsoft identity platform v2.0 流程（scope: XboxLive.signin
///    offline_access，Xbox 前缀 "d="，RPS.SiteName=user.auth.xboxlive.com）。
///    两条路线的区别在于「设备码/令牌端点」与「Xbox 前缀 t/d」。
/// </summary>
public class MsaAccountService
{
    /// <summary>
    /// Gets Chinese progress text while polling and at each exchange stage; every call goes through
    /// ?.Invoke, so leaving it null is allowed.
    /// </summary>
    public Action<string>? OnStatus;

    /// <summary>官方 Minecraft Launcher 的 Azure 应用 ID</summary>
    public const string LegacyClientId = "00000000402b5328";

    /// <summary>
    /// Legacy route: device codes come from the connect endpoint, and both polling and refresh use
    /// the token endpoint with the single service scope.
    /// </summary>
    private const string LegacyDeviceEndpoint = "https://login.live.com/oauth20_connect.srf";
    private const string LegacyTokenEndpoint = "https://login.live.com/oauth20_token.srf";
    private const string LegacyScope = "service::user.auth.xboxlive.com::MBI_SSL";

    /// <summary>
    /// V2 route: "/devicecode" and "/token" are appended to this base; offline_access in the scope
    /// is the standard OAuth request for a refresh token.
    /// </summary>
    private const string V2AuthHost = "https://login.microsoftonline.com/consumers/oauth2/v2.0";
    private const string V2Scope = "XboxLive.signin offline_access";

    /// <summary>设置中的自定义 Client ID（可选）</summary>
    public string CustomClientId
    {
        get
        {
            // Settings win over the sources config, and both values are trimmed; an empty result
            // makes UseLegacy true. The value is recomputed on every read, so BeginDeviceLogin and
            // PollDeviceLogin must see the same setting, or the device code is polled at the other
            // route's endpoint.
            var fromSettings = App.Settings?.MsClientId;
            if (!string.IsNullOrWhiteSpace(fromSettings)) return fromSettings.Trim();
            var fromSources = SourcesService.Config.AuthGuards;
            if (!string.IsNullOrWhiteSpace(fromSources)) return fromSources.Trim();
            return "";
        }
    }

    /// <summary>有自定义 Client ID 时走 v2 流程，否则默认走官方启动器 Client ID / 旧版流程</summary>
    public bool UseLegacy => string.IsNullOrWhiteSpace(CustomClientId);

    /// <summary>当前实际使用的 Client ID</summary>
    public string ClientId => UseLegacy ? LegacyClientId : CustomClientId;

    /// <summary>发起设备码登录，返回 (device_code, user_code, verification_uri, interval_sec)</summary>
    public async Task<(string deviceCode, string userCode, string verifyUri, int intervalSec)> BeginDeviceLogin(CancellationToken ct)
    {
        // The route is picked once per call from the current settings; ClientId below makes the
        // same choice.
        var url = UseLegacy ? LegacyDeviceEndpoint : V2AuthHost + "/devicecode";
        var scope = UseLegacy ? LegacyScope : V2Scope;
        var form = new Dictionary<string, string>
        {
            ["client_id"] = ClientId,
            ["scope"] = scope
        };
        // The status code is used only for the error text; an OAuth error body is still parsed,
        // since that is where its error fields are.
        var (text, status) = await PostFormAsync(url, form, ct, 20);
        TokenResponse device;
        // An unparseable body becomes a synthetic invalid_response error carrying the shortened
        // text, which ExplainAuthError can map.
        try { device = JsonSerializer.Deserialize<TokenResponse>(text) ?? new TokenResponse(); }
        catch
        {
            device = new TokenResponse { Error = "invalid_response", ErrorDescription = Shorten(text) };
        }
        // Fallbacks: a missing verification URI gets a default, and an interval of 0 or less
        // becomes 5 seconds.
        if (!string.IsNullOrEmpty(device.DeviceCode))
            return (device.DeviceCode, device.UserCode ?? "", device.VerificationUri ?? "https://microsoft.com/link", device.Interval > 0 ? device.Interval : 5);
        // Network failures and the 20 s timeout from PostFormAsync are not caught here and reach
        // the caller as they are.
        throw new Exception(ExplainAuthError(device.Error, device.ErrorDescription, text, status));
    }

    /// <summary>轮询设备码直到获取访问令牌</summary>
    public async Task<MsaLoginResult> PollDeviceLogin(string deviceCode, int intervalSec, CancellationToken ct)
    {
        // 跳转浏览器登录页后等一小会儿再轮询，
        // 避免首个轮询撞上「验证码尚未绑定」的竞态并返回 bad_verification_code。
        if (!await WaitAsync(2, ct)) return Cancelled();
        // The route is read again here, so it must match the one BeginDeviceLogin used for this
        // device code.
        var pollUrl = UseLegacy ? LegacyTokenEndpoint : V2AuthHost + "/token";
        // Never polls faster than every 2 s: a server interval of 1 becomes 2, and 5 stays 5.
        var interval = Math.Max(2, intervalSec);
        // Caps polling at 300 tries; at a 5 s interval that is at least 25 minutes of waiting
        // before the expiry result at the end.
        for (var attempt = 0; attempt < 300; attempt++)
        {
            var form = new Dictionary<string, string>
            {
                ["client_id"] = ClientId,
                ["device_code"] = deviceCode,
                ["grant_type"] = "urn:ietf:params:oauth:grant-type:device_code"
            };
            string raw;
            try
            {
                // The status code is ignored; success or error is decided from the body alone.
                var (text, _) = await PostFormAsync(pollUrl, form, ct, 15);
                raw = text;
            }
            catch (OperationCanceledException)
            {
                // Only caller cancellation ends the loop. A 15 s per-request timeout retries at
                // once, with no wait, and still uses up an attempt.
                if (ct.IsCancellationRequested) return Cancelled();
                continue;
            }
            catch (HttpRequestException)
            {
                // 网络异常，稍后重试
                if (!await WaitAsync(interval + 3, ct)) return Cancelled();
                // Backs off for interval + 3 seconds, for example 8 s at a 5 s interval, and the
                // failed request still counts toward the 300 tries.
                continue;
            }

            // ParseToken never throws, so a bad body goes on to the error branches below.
            var token = ParseToken(raw);
            if (!string.IsNullOrEmpty(token.AccessToken))
            {
                // Exceptions from the Xbox and Minecraft exchange are not caught here, so they
                // reach the caller instead of becoming a failed result.
                return new MsaLoginResult { Success = true, Account = await ExchangeMcToken(token, UseLegacy, ct) };
            }
            var err = token.Error ?? "";
            // An empty error is treated like pending, so a body with neither a token nor an error
            // keeps the loop polling.
            if (err == "authorization_pending" || err == "")
            {
                // The elapsed time shown is attempts times the current interval, for example 15 s
                // on the third pending reply at 5 s; the 2 s start wait and request time are not
                // included.
                OnStatus?.Invoke("等待微软登录完成…（已等待 " + ((attempt + 1) * interval) + " 秒，用浏览器登录时若已点到验证码，页面会停在登录页，回到启动器继续等即可）");
                if (!await WaitAsync(interval, ct)) return Cancelled();
                continue;
            }
            if (err == "slow_down")
            {
                // The increase lasts for all later attempts, so repeated slow_down replies move 5
                // to 10 to 15 seconds.
                interval += 5;
                OnStatus?.Invoke("微软请求过快，已自动降低轮询频率…");
                if (!await WaitAsync(interval, ct)) return Cancelled();
                continue;
            }
            // Both spellings of the expiry code end the login at once.
            if (err is "expired_token" or "code_expired")
                return new MsaLoginResult { Success = false, Error = "验证码已过期（约 15 分钟），请重新点击微软登录" };
            if (err == "authorization_declined")
                return new MsaLoginResult { Success = false, Error = "你已在浏览器中拒绝授权" };
            if (err == "bad_verification_code")
            {
                // 首个轮询撞上验证码尚未绑定到账号的竞态时继续轮询
                if (attempt == 0)
                {
                    OnStatus?.Invoke("等待微软确认设备码…（已提交浏览器验证码）");
                    if (!await WaitAsync(interval, ct)) return Cancelled();
                    continue;
                }
                // On any attempt after the first, this code ends the login.
                return new MsaLoginResult { Success = false, Error = "验证码无效，请重新登录" };
            }
            // These end states return the same texts ExplainAuthError gives for these codes.
            if (err == "invalid_grant")
                return new MsaLoginResult { Success = false, Error = "登录凭据已失效，请重新登录" };
            if (err == "invalid_client")
                return new MsaLoginResult { Success = false, Error = "Client ID 无效，请在设置中检查" };
            if (err == "unauthorized_client")
                return new MsaLoginResult { Success = false, Error = "该 Client ID 未开启设备码登录" };
            // Here err is never empty, so ExplainAuthError always gets either a mapped code, the
            // description or the raw code.
            return new MsaLoginResult { Success = false, Error = ExplainAuthError(token.Error, token.ErrorDescription, raw, null) };
        }
        // Reached only after all 300 tries got pending or slow_down replies, or were retried after
        // failures.
        return new MsaLoginResult { Success = false, Error = "设备码已过期，请重试" };
    }

    /// <summary>
    /// Used as the result on every cancellation path while polling.
    /// </summary>
    private static MsaLoginResult Cancelled() => new MsaLoginResult { Success = false, Error = "已取消" };

    /// <summary>Task.Delay 的安全包装：取消时返回 false，结束后返回 true</summary>
    private static async Task<bool> WaitAsync(int seconds, CancellationToken ct)
    {
        // Turns cancellation into false, so polling returns Cancelled() instead of throwing out of
        // the loop.
        try { await Task.Delay(TimeSpan.FromSeconds(seconds), ct); return true; }
        catch (OperationCanceledException) { return false; }
    }

    /// <summary>把 ISO 8601 过期时间解析为绝对时间，失败返回 null</summary>
    public static DateTimeOffset? ParseExpiry(string? value)
    {
        // ExpiresAt is written with the "O" format in ExchangeMcToken. AssumeUniversal reads a
        // value with no offset as UTC, and AdjustToUniversal gives the result offset zero; an
        // unparseable value gives null.
        if (string.IsNullOrWhiteSpace(value)) return null;
        return DateTimeOffset.TryParse(
            value,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
            out var dto) ? dto : null;
    }

    // 按账号 Id 互斥的刷新锁：避免并发刷新时把已被轮换过的 refresh_token 再用一次
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> RefreshGates = new();

    /// <summary>用已保存的微软刷新令牌换取新的 Minecraft 访问令牌</summary>
    public async Task<bool> TryRefreshAsync(Account account, CancellationToken ct)
    {
        // An account with a null Id shares the "" gate with other such accounts. Gates are never
        // removed, so there is one semaphore per distinct Id for the life of the process.
        var gate = RefreshGates.GetOrAdd(account.Id ?? "", _ => new SemaphoreSlim(1, 1));
        // Waiting here can throw OperationCanceledException to the caller. That happens before the
        // try, so Release is not called for a slot that was never taken.
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try { return await TryRefreshCoreAsync(account, ct).ConfigureAwait(false); }
        finally { gate.Release(); }
    }

    private async Task<bool> TryRefreshCoreAsync(Account account, CancellationToken ct)
    {
        // Without a refresh token there is nothing to refresh, so this returns false with no
        // network call.
        if (string.IsNullOrEmpty(account.RefreshToken)) return false;
        // The route follows the client the account signed in with, not the current settings; an
        // empty or legacy ID means the legacy endpoint and scope.
        var legacy = string.IsNullOrEmpty(account.ClientId) || account.ClientId == LegacyClientId;
        try
        {
            var form = new Dictionary<string, string>
            {
                ["client_id"] = legacy ? LegacyClientId : account.ClientId,
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = account.RefreshToken,
                ["scope"] = legacy ? LegacyScope : V2Scope
            };
            // Network errors, timeouts, cancellation and exchange failures all land in the final
            // catch and return false.
            var (raw, _) = await PostFormAsync(legacy ? LegacyTokenEndpoint : V2AuthHost + "/token", form, ct, 20);
            var token = ParseToken(raw);
            // An error or a missing access token leaves the account untouched.
            if (!string.IsNullOrEmpty(token.Error) || string.IsNullOrEmpty(token.AccessToken)) return false;

            // 新的 refresh_token 立即落盘，避免下次启动仍用旧值刷新
            if (!string.IsNullOrEmpty(token.RefreshToken))
            {
                // The rotated token is stored and saved before the Xbox exchange, so it stays on
                // the account even if ExchangeMcToken below throws; save errors are ignored.
                account.RefreshToken = token.RefreshToken;
                try { Core.SaveAll(); } catch { }
            }

            // fresh is a new Account; its fields are copied onto the existing instance so the
            // object callers hold is the one updated.
            var fresh = await ExchangeMcToken(token, legacy, ct);
            account.Name = fresh.Name;
            account.Uuid = OfflineAccountHelper.NormalizeUuid(fresh.Uuid);
            account.Type = "msa";
            account.AccessToken = fresh.AccessToken;
            // If the token reply had no new refresh token, the previous one is kept.
            account.RefreshToken = string.IsNullOrEmpty(token.RefreshToken) ? account.RefreshToken : token.RefreshToken;
            account.ExpiresAt = fresh.ExpiresAt;
            // An empty XUID from Xbox Live keeps the stored one.
            account.Xuid = string.IsNullOrEmpty(fresh.Xuid) ? account.Xuid : fresh.Xuid;
            // The account keeps the client it signed in with; fresh.ClientId is the current setting.
            account.ClientId = legacy ? LegacyClientId : account.ClientId;
            account.AvatarUrl = fresh.AvatarUrl;
            // Local time, unlike ExpiresAt, which is a UTC round-trip string.
            account.LoggedAt = DateTime.Now;
            return true;
        }
        catch { return false; }
    }

    /// <summary>正版账户会话自检：确认 accessToken 有效，并把缺失的 UUID/XUID 补齐。
    /// 返回 (是否可用, 原因)：可用时账户上已带有最新的 uuid / accessToken / xuid / avatarUrl</summary>
    public async Task<(bool ok, string reason)> VerifySessionAsync(Account account, CancellationToken ct)
    {
        // Non-msa accounts pass with no network call.
        if (account.Type != "msa") return (true, "离线账号，跳过正版会话自检");
        if (string.IsNullOrEmpty(account.AccessToken))
            return (false, "微软账号缺少访问令牌，请重新登录");

        // A missing or unparseable expiry counts as expired. For example, an expiry 3 minutes away
        // triggers a refresh, and 10 minutes away does not.
        var exp = ParseExpiry(account.ExpiresAt);
        // 提前 5 分钟刷新，避免令牌在启动瞬间过期
        if (exp == null || exp <= DateTimeOffset.UtcNow.AddMinutes(5))
        {
            if (!await TryRefreshAsync(account, ct))
                return (false, "微软登录已过期且自动刷新失败，请重新登录");
        }

        // On success the probe also rewrites Name, Uuid and AvatarUrl from the live profile.
        var (ok, code) = await ProbeProfileAsync(account, ct);
        // 令牌被拒绝时强制刷新一次再复检一次
        if (!ok && (code == 401 || code == 403))
        {
            // The probe runs once more after the forced refresh; a second 401 or 403 falls through
            // to the generic HTTP message below.
            if (!await TryRefreshAsync(account, ct))
                return (false, "微软登录凭据已失效，请重新登录");
            (ok, code) = await ProbeProfileAsync(account, ct);
        }

        if (!ok)
        {
            // ProbeProfileAsync gives 0 for any exception other than its own timeout (caller
            // cancellation included), 408 for its 20 s timeout, and otherwise the HTTP status. A
            // success reply with no Id shows up as HTTP 200 here.
            if (code == 404)
                return (false, "该微软账号没有 Minecraft：Java 版档案（未购买或不在 Game Pass 中）");
            if (code == 0)
                return (false, "网络错误，无法连接 Minecraft 服务，请检查网络后重试");
            if (code == 408)
                return (false, "连接 Minecraft 服务超时，请检查网络后重试");
            return (false, $"正版会话校验失败（HTTP {code}），请重新登录");
        }

        // XUID 缺失或格式不对时重新认证一次来补齐
        if (string.IsNullOrEmpty(account.Xuid) || !account.Xuid.All(char.IsDigit))
        {
            // A refresh re-runs the Xbox exchange, and TryRefreshCoreAsync stores the XUID it
            // returns when that is not empty.
            if (!await TryRefreshAsync(account, ct))
                return (false, "未能获取 Xbox 用户 ID（XUID），请重新登录");
        }

        account.Uuid = OfflineAccountHelper.NormalizeUuid(account.Uuid);
        return (true, $"正版会话自检通过：{account.Name}（UUID {account.Uuid}，XUID {account.Xuid}）");
    }

    /// <summary>用 accessToken 查询 MC 档案；成功时同步更新 name/uuid/avatar</summary>
    private async Task<(bool ok, int status)> ProbeProfileAsync(Account account, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, "https://api.minecraftservices.com/minecraft/profile");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", account.AccessToken);
            // The linked source ends the request on caller cancellation or after 20 s, whichever
            // comes first.
            using var per = CancellationTokenSource.CreateLinkedTokenSource(ct);
            per.CancelAfter(TimeSpan.FromSeconds(20));
            using var resp = await Http.Client.SendAsync(req, per.Token);
            var text = await resp.Content.ReadAsStringAsync(per.Token);
            if (!resp.IsSuccessStatusCode)
                return (false, (int)resp.StatusCode);
            var p = JsonSerializer.Deserialize<McProfileResponse>(text) ?? new McProfileResponse();
            // A success status with no profile Id is reported as a failure carrying that success
            // code.
            if (string.IsNullOrEmpty(p.Id))
                return (false, (int)resp.StatusCode);
            account.Name = p.Name;
            account.Uuid = OfflineAccountHelper.NormalizeUuid(p.Id);
            account.AvatarUrl = "https://crafatar.com/avatars/" + account.Uuid + "?size=48&overlay";
            return (true, 200);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter matches only the 20 s timeout. Caller cancellation skips it and falls
            // into the catch below, which reports 0.
            return (false, 408);
        }
        catch { return (false, 0); }
    }

    private static TokenResponse ParseToken(string raw)
    {
        // Never throws: malformed JSON becomes invalid_response with the shortened body, and a
        // JSON null becomes an empty response.
        try { return JsonSerializer.Deserialize<TokenResponse>(raw) ?? new TokenResponse(); }
        catch { return new TokenResponse { Error = "invalid_response", ErrorDescription = Shorten(raw) }; }
    }

    /// <summary>把微软令牌换成 Minecraft 账户令牌（Xbox Live → XSTS(rp://api.minecraftservices.com/) → login_with_xbox）</summary>
    private async Task<Account> ExchangeMcToken(TokenResponse msToken, bool legacy, CancellationToken ct)
    {
        // Each PostJson step throws with a FormatXblError message on a non-success status, so the
        // stages below stop at the first rejection.
        OnStatus?.Invoke("正在通过 Xbox Live 认证…");
        var xblBody = JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["Properties"] = new Dictionary<string, string>
            {
                ["AuthMethod"] = "RPS",
                ["SiteName"] = "user.auth.xboxlive.com",
                // 旧版流程（login.live.com）使用 t=<访问令牌>；v2 流程使用 d=
                ["RpsTicket"] = (legacy ? "t=" : "d=") + msToken.AccessToken
            },
            ["RelyingParty"] = "http://auth.xboxlive.com",
            ["TokenType"] = "JWT"
        });
        var xbl = await PostJson<XblAuthResponse>("https://user.auth.xboxlive.com/user/authenticate", xblBody, ct);
        // Only the first user claim is used; its uhs is needed later for the Minecraft identity
        // token.
        var user = xbl.Claims?.Users?.FirstOrDefault();
        var uhs = user?.Uhs ?? "";
        // XUID（Xbox 用户 ID）来自 XBL 的 DisplayClaims.xui[0].xid
        var xuid = user?.Xid ?? "";
        // Both the XBL token and uhs are needed; XSTS and login_with_xbox cannot continue without
        // them.
        if (string.IsNullOrEmpty(xbl.Token) || string.IsNullOrEmpty(uhs))
            throw new Exception("Xbox Live 认证失败：未返回有效令牌");

        OnStatus?.Invoke("正在获取 XSTS 令牌…");
        var xstsBody = JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["Properties"] = new Dictionary<string, object>
            {
                ["SandboxId"] = "RETAIL",
                ["UserTokens"] = new[] { xbl.Token }
            },
            ["RelyingParty"] = "rp://api.minecraftservices.com/",
            ["TokenType"] = "JWT"
        });
        // The XSTS request carries the XBL token as its only user token and targets the Minecraft
        // services relying party.
        var xsts = await PostJson<XblAuthResponse>("https://xsts.auth.xboxlive.com/xsts/authorize", xstsBody, ct);
        if (string.IsNullOrEmpty(xsts.Token))
            throw new Exception("XSTS 授权失败：该账号可能没有 Xbox 档案或所在地区不支持");
        var xstsToken = xsts.Token;

        OnStatus?.Invoke("正在登录 Minecraft 服务…");
        var mcBody = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["identityToken"] = "XBL3.0 x=" + uhs + ";" + xstsToken
        });
        McAuthResponse mc;
        try
        {
            mc = await PostJson<McAuthResponse>("https://api.minecraftservices.com/authentication/login_with_xbox", mcBody, ct);
        }
        catch (Exception ex)
        {
            // The original error is kept only as message text, not as an inner exception.
            throw new Exception($"Minecraft 服务登录失败：{ex.Message}");
        }
        if (string.IsNullOrEmpty(mc.AccessToken))
            throw new Exception("Minecraft 服务登录失败：未返回访问令牌");

        OnStatus?.Invoke("正在获取档案信息…");
        // 返回 401 时稍后重试（最多请求 3 次）；
        // 档案本身不存在时立即失败，不再重复请求
        for (int attempt = 0; ; attempt++)
        {
            // A new request is built on each try because an HttpRequestMessage cannot be sent
            // twice.
            using var req = new HttpRequestMessage(HttpMethod.Get, "https://api.minecraftservices.com/minecraft/profile");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", mc.AccessToken);
            using var resp = await Http.Client.SendAsync(req, ct);
            var text = await resp.Content.ReadAsStringAsync(ct);
            if (resp.IsSuccessStatusCode)
            {
                var profile = JsonSerializer.Deserialize<McProfileResponse>(text) ?? new McProfileResponse();
                if (string.IsNullOrEmpty(profile.Id))
                    throw new Exception("该微软账号没有 Minecraft：Java 版档案（未购买或不在 Game Pass 中）");
                var finalAccount = new Account
                {
                    Name = profile.Name,
                    Uuid = OfflineAccountHelper.NormalizeUuid(profile.Id),
                    Type = "msa",
                    AccessToken = mc.AccessToken,
                    RefreshToken = msToken.RefreshToken,
                    ExpiresAt = DateTime.UtcNow.AddSeconds(mc.ExpiresIn).ToString("O"),
                    Xuid = xuid,
                    ClientId = legacy ? LegacyClientId : ClientId,
                    AvatarUrl = $"https://crafatar.com/avatars/{OfflineAccountHelper.NormalizeUuid(profile.Id)}?size=48&overlay"
                };
                return finalAccount;
            }
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized && attempt < 2)
            {
                // Unlike WaitAsync, this delay throws OperationCanceledException to the caller on
                // cancellation.
                await Task.Delay(1000, ct);
                continue;
            }
            // A 401 on the third try is treated like 404: both are reported as having no Java
            // profile.
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized
                || resp.StatusCode == System.Net.HttpStatusCode.NotFound)
                throw new Exception("该微软账号没有 Minecraft：Java 版档案（未购买或不在 Game Pass 中）");
            throw new Exception("获取 Minecraft 档案失败：" + Shorten(text));
        }
    }

    /// <summary>JSON POST（请求体已在外部序列化），20 秒超时</summary>
    private static async Task<T> PostJson<T>(string url, string json, CancellationToken ct)
    {
        // Callers pass JSON that is already serialized; the 20 s limit covers both sending and
        // reading the body.
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        using var per = CancellationTokenSource.CreateLinkedTokenSource(ct);
        per.CancelAfter(TimeSpan.FromSeconds(20));
        using var resp = await Http.Client.PostAsync(url, content, per.Token);
        var text = await resp.Content.ReadAsStringAsync(per.Token);
        if (!resp.IsSuccessStatusCode)
            throw new Exception(FormatXblError(text, (int)resp.StatusCode));
        // Malformed JSON throws JsonException to the caller; a literal null body is caught by the
        // next check.
        var obj = JsonSerializer.Deserialize<T>(text);
        if (obj == null)
            throw new Exception("响应解析失败：" + Shorten(text));
        return obj;
    }

    /// <summary>POST 表单请求，按 timeoutSec 超时，返回响应正文与状态码</summary>
    private static async Task<(string text, int status)> PostFormAsync(
        string url, Dictionary<string, string> body, CancellationToken ct, int timeoutSec)
    {
        // The status is not checked here, because OAuth error replies carry their error JSON in a
        // non-success body that callers still parse. A timeout surfaces as an
        // OperationCanceledException.
        using var per = CancellationTokenSource.CreateLinkedTokenSource(ct);
        per.CancelAfter(TimeSpan.FromSeconds(timeoutSec));
        using var resp = await Http.Client.PostAsync(url, new FormUrlEncodedContent(body), per.Token);
        return (await resp.Content.ReadAsStringAsync(per.Token), (int)resp.StatusCode);
    }

    /// <summary>把微软 OAuth 错误码/描述转换成中文提示</summary>
    private static string ExplainAuthError(string? error, string? description, string? raw, int? status)
    {
        // Resolution order: known error code, known description patterns, raw description, raw
        // code, then the body or HTTP status.
        var err = error ?? "";
        var desc = description ?? "";

        // 先按错误码分类
        var explainByError = err switch
        {
            "authorization_pending" => "等待你在浏览器中完成验证…",
            "slow_down" => "请求过快，正在降低轮询频率…",
            "expired_token" or "code_expired" => "验证码已过期，请重新点击微软登录",
            "authorization_declined" => "你已在浏览器中拒绝授权",
            "bad_verification_code" => "验证码无效，请重新登录",
            "invalid_grant" => "登录凭据已失效，请重新登录",
            "invalid_client" => "Client ID 无效，请在设置中检查",
            "unauthorized_client" => "该 Client ID 未开启设备码登录",
            "service_abuse" or "service abuse" => "该账号已被微软限制登录，无法完成验证",
            "invalid_response" => "微软返回了无法解析的内容",
            _ => null as string
        };
        if (explainByError != null) return explainByError;

        // 错误码没命中时，根据微软的错误描述再细分
        if (desc.Contains("AADSTS700016", StringComparison.OrdinalIgnoreCase))
            return "该 Client ID 不属于任何 Microsoft 租户（AADSTS700016），请清空设置里的自定义 Client ID 使用默认登录";
        if (desc.Contains("AADSTS70000", StringComparison.OrdinalIgnoreCase))
            return "微软要求重新登录（AADSTS70000），请重试";
        if (desc.Contains("account security", StringComparison.OrdinalIgnoreCase)
            || desc.Contains("Account security interrupt", StringComparison.OrdinalIgnoreCase))
            return "该账号存在安全中断，请先在微软账号页面解除限制";

        if (!string.IsNullOrWhiteSpace(desc)) return "登录失败：" + desc;
        if (!string.IsNullOrWhiteSpace(err)) return "登录失败：" + err;
        // 没有错误码与描述：退回到原文或 HTTP 状态码
        if (status == null) return "登录失败：" + Shorten(raw);
        return $"登录失败：HTTP {status}";
    }

    private static string FormatXblError(string? text, int status)
    {
        try
        {
            // A null text becomes "", which throws JsonException; the empty catch then gives the
            // generic HTTP message.
            var errObj = JsonSerializer.Deserialize<XblErrorResponse>(text ?? "");
            if (errObj != null)
            {
                // A non-zero XErr wins over every text field. Codes not listed here still show the
                // number.
                if (errObj.XErr != 0)
                {
                    var msg = errObj.XErr switch
                    {
                        2148916233L => "该微软账号还没有 Xbox 账户，请先在 https://start.ui.xboxlive.com/ 创建",
                        2148916235L => "该账号所在地区不支持 Xbox Live",
                        2148916236L => "该账号需要完成成人验证（年龄限制）",
                        2148916237L => "该账号需要完成成人验证（年龄限制）",
                        2148916238L => "该账号是儿童账号，需要先加入 Microsoft 家庭组",
                        2148916239L => "该账号尚未同意 Xbox Live 服务条款",
                        _ => $"Xbox 认证失败 (XErr={errObj.XErr})"
                    };
                    return msg;
                }
                // Without XErr, the first non-blank of description, message, errorMessage and
                // error is returned.
                if (!string.IsNullOrWhiteSpace(errObj.ErrorDescription))
                    return errObj.ErrorDescription;
                if (!string.IsNullOrWhiteSpace(errObj.Message))
                    return errObj.Message;
                if (!string.IsNullOrWhiteSpace(errObj.ErrorMessage))
                    return errObj.ErrorMessage;
                if (!string.IsNullOrWhiteSpace(errObj.Error))
                    return errObj.Error;
            }
        }
        catch { }
        return $"Xbox 认证失败 (HTTP {status})";
    }

    /// <summary>缩短过长的响应正文，便于写进错误提示而不淹没界面</summary>
    private static string Shorten(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "(空响应)";
        // Keeps the first 200 characters: a 350-character body becomes 200 characters plus an
        // ellipsis, and null or empty becomes a placeholder.
        return text.Length <= 200 ? text : text[..200] + "…";
    }
}
