/*
 * Reads and changes the skin and cape of a Minecraft profile through the profile web API, for
 * accounts whose Type is "msa". GetProfileAsync and the shared SendAsync follow the same path.
 * First they reject a missing access token. Then EnsureTokenAsync refreshes a token that expires
 * within two minutes. SendOnceAsync sends the request once, and on a 401 they refresh and resend
 * once more. The resend builds a fresh request from account.AccessToken, so it uses whatever the
 * refresh left on the account. Network and HTTP failures come back as (false, message) tuples,
 * with error bodies turned into text by Explain and ErrorDetail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NovaLauncher.Core;
using NovaLauncher.Models;

namespace NovaLauncher.Services
{
    /// <summary>
    /// 皮肤与披风 —— Minecraft 官方档案接口（api.minecraftservices.com）。
    /// 只有微软正版账号持有 Minecraft 令牌，离线/第三方账号调用只会被拒。
    /// 令牌在上传/保存前会按需静默续期，过期不卡死调用方。
    /// </summary>
    public sealed class SkinService
    {
        /// <summary>
        /// The constructor is private, so this property holds the only instance callers can get.
        /// </summary>
        public static SkinService Default { get; } = new();

        /// <summary>
        /// Case-insensitive matching lets the API's JSON property names bind to SkinProfile
        /// properties whatever their casing.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

        private SkinService()
        {
        }

        private const string BaseUrl = "https://api.minecraftservices.com";
        /// <summary>
        /// 64 × 1024 = 65536 bytes; UploadSkinAsync rejects files of that size or more, so the
        /// largest accepted file is 65535 bytes.
        /// </summary>
        private const int MaxSkinBytes = 64 * 1024;

        /// <summary>拉取当前生效的皮肤与披风</summary>
        public async Task<(bool ok, string message, SkinProfile? profile)> GetProfileAsync(
            Account account, CancellationToken ct = default)
        {
            // The comparison is exact and case-sensitive, so any other account type fails here
            // before any network call.
            if (account.Type != "msa")
            {
                return (false, "仅微软正版账号支持皮肤与披风", null);
            }
            if (string.IsNullOrEmpty(account.AccessToken))
            {
                return (false, "登录凭据缺失，请重新登录微软账号", null);
            }
            // EnsureTokenAsync never reports failure, so the request still goes out with the old
            // token if the refresh fails; the 401 branch below is the second chance.
            await EnsureTokenAsync(account, ct);

            try
            {
                var (status, body) = await SendOnceAsync(account, HttpMethod.Get, "/minecraft/profile", null, ct);
                // 401：令牌实际已失效，不能只信本地时间戳——用刷新令牌兜底再取一次。
                if (status == HttpStatusCode.Unauthorized && !string.IsNullOrEmpty(account.RefreshToken))
                {
                    // Only one retry is made: if the refresh fails, or the second call also
                    // returns 401, the status falls through to Explain, which maps 401 to the
                    // re-login message.
                    var refreshed = await RefreshAsync(account, ct);
                    if (refreshed)
                    {
                        (status, body) = await SendOnceAsync(account, HttpMethod.Get, "/minecraft/profile", null, ct);
                    }
                }
                // 404 is handled before the generic range check so it gets a profile-specific
                // message instead of Explain's 404 text.
                if (status == HttpStatusCode.NotFound)
                {
                    return (false, "该账号没有 Minecraft：Java 版档案", null);
                }
                if ((int)status < 200 || (int)status >= 300)
                {
                    return (false, Explain(status, body), null);
                }
                // A body of literal "null" deserializes to null and is reported as a parse
                // failure; malformed JSON throws JsonException, which the general catch below
                // reports with the network-error prefix.
                var profile = JsonSerializer.Deserialize<SkinProfile>(body, JsonOptions);
                return profile == null ? (false, "皮肤档案解析失败", null) : (true, "已同步皮肤与披风", profile);
            }
            catch (OperationCanceledException)
            {
                // Both caller cancellation and the 30-second limit inside SendOnceAsync end here
                // with the same timeout message.
                return (false, "请求超时，请检查网络后重试", null);
            }
            catch (Exception ex)
            {
                return (false, "网络错误：" + ex.Message, null);
            }
        }

        /// <summary>上传一个 PNG 皮肤。variant: classic（普通）/ slim（纤细）</summary>
        public async Task<(bool ok, string message)> UploadSkinAsync(
            Account account, string filePath, string variant, CancellationToken ct = default)
        {
            if (account.Type != "msa")
            {
                return (false, "仅微软正版账号支持上传皮肤");
            }
            // A blank path or a missing file is rejected before any read, so ReadAllBytesAsync
            // only sees paths that existed a moment earlier.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                return (false, "找不到皮肤文件");
            }

            byte[] png;
            try
            {
                png = await File.ReadAllBytesAsync(filePath, ct);
            }
            catch (Exception ex)
            {
                return (false, "读取皮肤文件失败：" + ex.Message);
            }
            // Checks run from cheapest to most specific: empty, then size, then signature and
            // dimensions.
            if (png.Length == 0)
            {
                return (false, "皮肤文件为空");
            }
            if (png.Length >= MaxSkinBytes)
            {
                return (false, "皮肤文件需小于 64KB");
            }
            // 校验 PNG 魔数与 64×64 / 64×32 尺寸，提前挡掉 Mojang 必拒的文件
            if (png.Length < 24 || png[0] != 0x89 || png[1] != 0x50 || png[2] != 0x4E || png[3] != 0x47)
            {
                return (false, "请选择 PNG 格式的皮肤文件");
            }
            // IHDR 块紧跟 8 字节签名之后，宽高各占 4 字节大端
            int w = (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19];
            // The width and height are read big-endian from bytes 16–19 and 20–23. For example, 00
            // 00 00 40 gives 0x40 = 64. The earlier length < 24 check guarantees these indexes
            // exist.
            int h = (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23];
            // Only a width of 64 with a height of 64 or 32 passes; for example, 64×128 or 128×64
            // is refused here without contacting the server.
            if (w != 64 || (h != 64 && h != 32))
            {
                return (false, "皮肤尺寸需为 64×64 或 64×32");
            }

            // Anything other than "slim" in any letter case, including null, is sent as "classic".
            var v = string.Equals(variant, "slim", StringComparison.OrdinalIgnoreCase) ? "slim" : "classic";
            // The image travels as a base64 data URL inside JSON rather than as a file upload; a
            // 65535-byte file becomes 4 × ceil(65535 / 3) = 87380 base64 characters.
            var json = JsonSerializer.Serialize(new Dictionary<string, string>
            {
                ["variant"] = v,
                ["url"] = "data:image/png;base64," + Convert.ToBase64String(png),
            });
            return await SendAsync(account, HttpMethod.Post, "/minecraft/profile/skins", json, ct, "皮肤已上传");
        }

        /// <summary>应用某个披风，传披风 id</summary>
        public Task<(bool ok, string message)> SetCapeAsync(Account account, string capeId, CancellationToken ct = default)
        {
            // A blank id is refused locally, so no request is sent.
            if (string.IsNullOrWhiteSpace(capeId))
            {
                return Task.FromResult<(bool, string)>((false, "请选择要应用的披风"));
            }
            var json = JsonSerializer.Serialize(new Dictionary<string, string> { ["capeId"] = capeId });
            return SendAsync(account, HttpMethod.Put, "/minecraft/profile/capes/active", json, ct, "披风已切换");
        }

        /// <summary>隐藏当前披风</summary>
        public Task<(bool ok, string message)> RemoveCapeAsync(Account account, CancellationToken ct = default)
            => SendAsync(account, HttpMethod.Delete, "/minecraft/profile/capes/active", null, ct, "已移除披风");

        /// <summary>恢复默认皮肤</summary>
        public Task<(bool ok, string message)> RemoveSkinAsync(Account account, CancellationToken ct = default)
            => SendAsync(account, HttpMethod.Delete, "/minecraft/profile/skins/active", null, ct, "已移除皮肤");

        /// <summary>
        /// Shared by upload, cape and removal calls. It checks only the access token, not the
        /// account type. It refreshes before and at most once after a 401, and reports any 2xx
        /// status as the caller's success text while ignoring the response body.
        /// </summary>
        private async Task<(bool ok, string message)> SendAsync(
            Account account, HttpMethod method, string path, string? json, CancellationToken ct, string success)
        {
            if (string.IsNullOrEmpty(account.AccessToken))
            {
                return (false, "登录凭据缺失，请重新登录微软账号");
            }
            await EnsureTokenAsync(account, ct);

            try
            {
                var (status, body) = await SendOnceAsync(account, method, path, json, ct);
                if (status == HttpStatusCode.Unauthorized && !string.IsNullOrEmpty(account.RefreshToken))
                {
                    if (await RefreshAsync(account, ct))
                    {
                        (status, body) = await SendOnceAsync(account, method, path, json, ct);
                    }
                }
                return (int)status is >= 200 and < 300
                    ? (true, success)
                    : (false, Explain(status, body));
            }
            catch (OperationCanceledException)
            {
                return (false, "请求超时，请检查网络后重试");
            }
            catch (Exception ex)
            {
                return (false, "网络错误：" + ex.Message);
            }
        }

        /// <summary>
        /// Sends exactly one request and returns its status and body for any HTTP status without
        /// throwing; only transport errors or cancellation escape as exceptions, which the callers
        /// catch.
        /// </summary>
        private static async Task<(HttpStatusCode status, string body)> SendOnceAsync(
            Account account, HttpMethod method, string path, string? json, CancellationToken ct)
        {
            using var req = new HttpRequestMessage(method, BaseUrl + path);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", account.AccessToken);
            if (json != null)
            {
                req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }
            // The linked source ends the request either when the caller cancels or after 30
            // seconds, whichever comes first.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            using var resp = await Http.Client.SendAsync(req, timeout.Token);
            // The body read uses the same token, so a slow body also counts against the 30
            // seconds.
            var text = await resp.Content.ReadAsStringAsync(timeout.Token);
            return (resp.StatusCode, text);
        }

        /// <summary>调用前令牌若还有超过 2 分钟有效期就不续签，否则先静默刷新</summary>
        private static async Task EnsureTokenAsync(Account account, CancellationToken ct)
        {
            // Without a refresh token nothing can be renewed, so the request proceeds with
            // whatever access token is stored.
            if (string.IsNullOrEmpty(account.RefreshToken))
            {
                return;
            }
            // A missing or unparseable ExpiresAt is treated as still valid. Only an expiry at or
            // before now + 2 minutes triggers a refresh: 90 seconds left refreshes, 3 minutes left
            // does not.
            if (!DateTimeOffset.TryParse(account.ExpiresAt, out var exp)
                || exp > DateTimeOffset.UtcNow.AddMinutes(2))
            {
                return;
            }
            await RefreshAsync(account, ct);
        }

        /// <summary>
        /// Wraps Msa.TryRefreshAsync so any exception, including cancellation, becomes false and
        /// never reaches the request methods.
        /// </summary>
        private static async Task<bool> RefreshAsync(Account account, CancellationToken ct)
        {
            try
            {
                return await Msa.TryRefreshAsync(account, ct);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>把 HTTP 状态码和错误正文翻译成人话</summary>
        private static string Explain(HttpStatusCode status, string body)
        {
            var detail = ErrorDetail(body);
            // The detail from the error body is appended in full-width parentheses only when there
            // is one.
            var suffix = string.IsNullOrEmpty(detail) ? "" : "（" + detail + "）";
            // 401 ignores the body detail. Every status of 500 or above shares one message, and
            // unlisted codes such as 409 fall to the generic text with the numeric code and
            // detail.
            return (int)status switch
            {
                400 => "请求无效，请检查皮肤文件或参数" + suffix,
                401 => "登录已过期，请重新登录微软账号",
                403 => "没有权限修改该账号的皮肤或披风，请重新登录后再试",
                404 => "当前没有可操作的皮肤或披风",
                429 => "请求过于频繁，请稍后再试",
                >= 500 => "Minecraft 服务暂时不可用，请稍后再试",
                _ => $"操作失败：HTTP {(int)status}{suffix}",
            };
        }

        /// <summary>从 JSON 错误体里取 errorMessage / error_description / message；取不到就截断原文</summary>
        private static string ErrorDetail(string body)
        {
            // An empty or whitespace body gives an empty detail, so Explain adds no suffix.
            if (string.IsNullOrWhiteSpace(body))
            {
                return "";
            }
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    // Keys are tried in this order and the first non-blank value wins. String
                    // values are used as text, while numbers, objects or arrays are used through
                    // ToString, which gives their raw JSON text.
                    foreach (var key in new[] { "errorMessage", "error_description", "message", "error", "path" })
                    {
                        if (doc.RootElement.TryGetProperty(key, out var val) && val.ValueKind == JsonValueKind.String)
                        {
                            var s = val.GetString();
                            if (!string.IsNullOrWhiteSpace(s))
                            {
                                return Shorten(s);
                            }
                        }
                        else if (doc.RootElement.TryGetProperty(key, out var val2))
                        {
                            var s = val2.ToString();
                            if (!string.IsNullOrWhiteSpace(s))
                            {
                                return Shorten(s);
                            }
                        }
                    }
                }
            }
            catch
            {
                // 不是 JSON，退回原文截断
            }
            // Reached for non-JSON bodies, JSON arrays, and objects without any usable key; the
            // raw body itself then becomes the detail.
            return Shorten(body);
        }

        private static string Shorten(string text)
        {
            // Text over 120 characters is cut to its first 120 plus an ellipsis; a 200-character
            // body becomes 121 characters.
            return text.Length > 120 ? text[..120] + "…" : text;
        }
    }
}
