/*
 * Talks to an account API and a news site over HTTPS, both given as bare origins checked by
 * Origin. Account calls go through Post, which sends JSON, caps the reply at 2 MiB and turns
 * server error codes into user-facing PortalAccountException messages. Read calls for news and
 * realms go through Get and then check every field of the result. Browser sign-in has two steps:
 * StartBrowserLogin obtains a request id and a page to open, and CompleteBrowserLogin polls with
 * the kept verifier until the account arrives or the request expires. The session lives in one
 * cookie container, readable through SessionToken and restorable with RestoreSession.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Nova.Core;

public sealed class PortalClient : IDisposable
{
    /// <summary>
    /// Created over the handler chosen in the constructor; by default HttpClient also disposes that
    /// handler when it is disposed.
    /// </summary>
    readonly HttpClient http;
    /// <summary>
    /// api serves account, session and realm endpoints; site serves the login page, news and
    /// article links.
    /// </summary>
    readonly Uri api, site;
    /// <summary>
    /// Holds the session cookie, but it is wired only into the default handler, so with a supplied
    /// handler SessionToken and RestoreSession touch only this container.
    /// </summary>
    readonly CookieContainer cookies;

    /// <summary>
    /// Content type is checked before status, so an error reply that is not JSON surfaces as the
    /// generic IOException rather than a mapped message. The body is read under its own 6 second
    /// deadline, which starts once headers arrive, and is buffered whole so it can be parsed either
    /// as an error or as T.
    /// </summary>
    async Task<T> Post<T>(string path, object data, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(api, path));
        request.Content = JsonContent.Create(data, options: Format.Json);
        request.Headers.UserAgent.ParseAdd("NovaLauncher/1.0 (Windows)");
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (response.Content.Headers.ContentType?.MediaType != "application/json")
            throw new IOException("Сервер аккаунтов временно недоступен.");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(6));
        await using var stream = await response.Content.ReadAsStreamAsync(deadline.Token);
        using var body = new MemoryStream();
        var buffer = new byte[16 * 1024];
        for (int c; (c = await stream.ReadAsync(buffer, deadline.Token)) != 0;)
        {
            // Checked before writing, so the buffer never exceeds 2 MiB; with 2 MiB already held,
            // even a 1 byte chunk throws.
            if (body.Length + c > 2 * 1024 * 1024) throw new IOException("Ответ API слишком большой.");
            body.Write(buffer, 0, c);
        }
        if (!response.IsSuccessStatusCode)
        {
            // Only the error property is read; a missing or unlisted code falls to the default
            // message, and the HTTP status is kept on the exception.
            using var document = JsonDocument.Parse(body.ToArray());
            var code = document.RootElement.TryGetProperty("error", out var c) ? c.GetString() : null;
            var message = code switch
            {
                "launcher_request_invalid" => "Запрос входа истёк. Начните вход заново.",
                "totp_required" or "totp_invalid" or "two_factor_invalid" => "Проверьте код двухфакторной защиты.",
                "session_invalid" => "Войдите в аккаунт снова.",
                "account_restricted" => "Вход в аккаунт ограничен.",
                "rate_limited" or "auth_rate_limited" => "Слишком много попыток. Повторите позже.",
                _ => "Вход временно недоступен. Повторите позже."
            };
            throw new PortalAccountException(message, response.StatusCode);
        }
        // A JSON null body deserializes to null and is reported as an empty reply.
        return JsonSerializer.Deserialize<T>(body.ToArray(), Format.Json) ?? throw new IOException("Пустой ответ API.");
    }
    public async Task<BrowserLogin> StartBrowserLogin(CancellationToken ct)
    {
        // 32 random bytes give a 64 character lowercase hex verifier; only its SHA-256 hex hash
        // goes to start, and the verifier stays in BrowserLogin until polling.
        var verifierBytes = RandomNumberGenerator.GetBytes(32);
        var verifier = Convert.ToHexStringLower(verifierBytes);
        var challenge = Convert.ToHexStringLower(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        var start = await Post<LauncherStart>("/api/v1/launcher/start", new { Challenge = challenge }, ct);
        // The id goes unescaped into the page fragment, so it must be exactly 64 lowercase hex
        // characters; ExpiresIn must be 1 to 300 seconds because CompleteBrowserLogin uses it as
        // its whole deadline.
        if (start.Id is null || !Regex.IsMatch(start.Id, "\\A[a-f0-9]{64}\\z") ||
            start.ExpiresIn is < 1 or > 300) throw new IOException("Неверный ответ API на запрос входа.");
        return new(new Uri(site, "/account#launcher=" + start.Id), start.Id, verifier, start.ExpiresIn);
    }
    public async Task<PortalAccount> CompleteBrowserLogin(BrowserLogin request, CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The whole wait, including every poll request, is bounded by the server-given lifetime;
        // with 300 seconds and a 5 second pause there are at most about 60 polls.
        deadline.CancelAfter(TimeSpan.FromSeconds(request.ExpiresIn));
        try
        {
            LauncherPoll result;
            for (; ; )
            {
                result = await Post<LauncherPoll>("/api/v1/launcher/poll",
                    new { request.Id, Verifier = request.Verifier }, deadline.Token);
                // Any reply with Pending false ends the loop, whether or not it carries an
                // account.
                if (!result.Pending) break;
                await Task.Delay(TimeSpan.FromSeconds(5), deadline.Token);
            }
            // A finished reply must carry a positive id and a username of 1 to 17 characters.
            if (result.Account is not { Id: > 0, Username.Length: > 0 and <= 17 })
                throw new IOException("Неверный ответ аккаунта.");
            return result.Account;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested && deadline.IsCancellationRequested)
        {
            // Reached only when the lifetime deadline fired and the caller did not cancel; caller
            // cancellation still propagates as OperationCanceledException.
            throw new IOException("Время подтверждения истекло. Начните вход заново.");
        }
    }
    /// <summary>
    /// Reply from start: the request id and its lifetime in seconds.
    /// </summary>
    sealed record LauncherStart(string Id, int ExpiresIn);
    /// <summary>
    /// Poll reply; Account is examined only once Pending is false.
    /// </summary>
    sealed record LauncherPoll(bool Pending, PortalAccount? Account);
    /// <summary>
    /// These calls send an empty JSON object through Post, so they share its error mapping and size
    /// cap.
    /// </summary>
    public Task<JsonElement> Logout(CancellationToken ct) =>
        Post<JsonElement>("/api/v1/auth/logout", new { }, ct);
    public Task<AccountResponse> Me(CancellationToken ct) =>
        Post<AccountResponse>("/api/v1/auth/me", new { }, ct);
    public Task<JsonElement> Overview(CancellationToken ct) =>
        Post<JsonElement>("/api/v1/account/overview", new { }, ct);

    /// <summary>
    /// Redirects are disabled on the default handler; the 6 second client timeout covers sending
    /// and waiting for headers, while Post and Get bound the body read separately.
    /// </summary>
    public PortalClient(string apiOrigin, string siteOrigin, HttpMessageHandler? handler = null)
    {
        cookies = new();
        api = Origin(apiOrigin);
        site = Origin(siteOrigin);
        handler ??= new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = cookies };
        http = new(handler) { Timeout = TimeSpan.FromSeconds(6) };
    }
    /// <summary>
    /// Null until the server sets the cookie or RestoreSession adds one.
    /// </summary>
    public string? SessionToken => cookies.GetCookies(api)["nova_session"]?.Value;
    public void RestoreSession(string token)
    {
        // Accepts only 64 lowercase hex characters; the cookie is then scoped to the API origin
        // with path /.
        if (!Regex.IsMatch(token, "\\A[a-f0-9]{64}\\z")) throw new ArgumentException("Неверная сессия.");
        cookies.Add(api, new Cookie("nova_session", token, "/")
        {
            Secure = true, HttpOnly = true
        });
    }
    static Uri Origin(string value)
    {
        // Accepts only a bare HTTPS origin: credentials, a path beyond /, a query or a fragment
        // all throw, so later new Uri(api, path) calls resolve against the root.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != "https"
            || uri.UserInfo != "" || uri.AbsolutePath != "/" || uri.Query != "" || uri.Fragment != "")
            throw new ArgumentException("Нужен HTTPS-адрес сервиса без пути.");
        return uri;
    }
    /// <summary>
    /// Unlike Post, one 6 second deadline covers both sending and reading the body, and only status
    /// 200 is accepted. allowSiteNewsContentType also admits the unknown/unknown media type, which
    /// only the news feed call enables.
    /// </summary>
    async Task<T> Get<T>(Uri endpoint, CancellationToken ct, bool allowSiteNewsContentType = false)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(6));
        using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
        request.Headers.Accept.ParseAdd("application/json");
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        var type = response.Content.Headers.ContentType?.MediaType;
        if (response.StatusCode != HttpStatusCode.OK || (type != "application/json" &&
            (!allowSiteNewsContentType || type != "unknown/unknown")))
            throw new IOException("Источник временно недоступен.");
        // Rejects early when the declared length is too large; the loop below still enforces the
        // cap when the header is absent or understated.
        if (response.Content.Headers.ContentLength > 2 * 1024 * 1024)
            throw new InvalidDataException("Ответ слишком большой.");
        await using var stream = await response.Content.ReadAsStreamAsync(deadline.Token);
        using var body = new MemoryStream();
        var buffer = new byte[16 * 1024];
        for (int count; (count = await stream.ReadAsync(buffer, deadline.Token)) != 0;)
        {
            if (body.Length + count > 2 * 1024 * 1024) throw new InvalidDataException("Ответ слишком большой.");
            body.Write(buffer, 0, count);
        }
        return JsonSerializer.Deserialize<T>(body.ToArray(), Format.Json)
            ?? throw new InvalidDataException("Пустой ответ.");
    }
    /// <summary>
    /// Scheme, host and port must match site, and the path must be /news/slug.html or /threads/
    /// with an optional slug and dot, a positive id without leading zero and an optional slash;
    /// /threads/some-topic.42/ passes and /threads/0 fails.
    /// </summary>
    public bool IsArticleUrl(string value) => Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
        uri.GetLeftPart(UriPartial.Authority) == site.GetLeftPart(UriPartial.Authority) &&
        uri.UserInfo == "" && uri.Query == "" && uri.Fragment == "" &&
        Regex.IsMatch(uri.AbsolutePath, "\\A(?:/news/[a-z0-9]+(?:-[a-z0-9]+)*\\.html|" +
            "/threads/(?:[a-z0-9]+(?:-[a-z0-9]+)*\\.)?[1-9][0-9]*/?)\\z");
    public async Task<NewsPage> News(int page, string? category, CancellationToken ct)
    {
        // page must be 1 to 1000, and a category must be a lowercase hyphenated slug of at most 64
        // characters.
        if (page is < 1 or > 1000 || category is not null &&
            (category.Length > 64 || !Regex.IsMatch(category, "\\A[a-z0-9]+(?:-[a-z0-9]+)*\\z")))
            throw new ArgumentException("Неверный фильтр.");
        // Page size is fixed at 3, which the response checks below depend on.
        var path = $"/api/news?page={page}&limit=3" + (category is null
            ? "" : "&category=" + Uri.EscapeDataString(category));
        var result = await Get<NewsPage>(new Uri(site, path), ct, allowSiteNewsContentType: true);
        // The feed must echo the requested page and limit and cannot list more items than its
        // total; Total 2 with 3 items fails.
        if (result.Page != page || result.Limit != 3 || result.Total < 0 ||
            result.Items is null || result.Categories is null ||
            result.Items.Count > 3 || result.Items.Count > result.Total ||
            result.Categories.Count > 2000)
            throw new InvalidDataException("Неверная лента.");
        var categoryIdentities = new HashSet<int>();
        var categorySlugs = new HashSet<string>();
        // Ids and slugs must each be unique across categories; HashSet.Add returns false on a
        // repeat, which rejects the feed.
        foreach (var value in result.Categories)
        {
            if (value is null || value.Id < 1 || value.Slug is null || value.Slug.Length > 64 ||
                !Regex.IsMatch(value.Slug, "\\A[a-z0-9]+(?:-[a-z0-9]+)*\\z") || value.Title is null ||
                value.Title.Length > 2048 || !categoryIdentities.Add(value.Id) ||
                !categorySlugs.Add(value.Slug))
                throw new InvalidDataException("Неверные подкатегории.");
        }
        var itemIdentities = new HashSet<int>();
        foreach (var item in result.Items)
        {
            // An item's category must equal a listed one by record value, so id, slug and title
            // all have to match; with a filter set, every item must carry that slug, so an
            // uncategorised item fails too.
            if (item is null || item.Id < 1 || !itemIdentities.Add(item.Id) ||
                item.Title is null || item.Title.Length > 2048 ||
                item.Excerpt is null || item.Excerpt.Length > 8192 ||
                item.Url is not null && !IsArticleUrl(item.Url) ||
                item.Category is not null && !result.Categories.Contains(item.Category) ||
                category is not null && item.Category?.Slug != category)
                throw new InvalidDataException("Неверная новость.");
        }
        // Strip only the style, link and attachment markers from excerpts.
        return result with
        {
            Items = result.Items.Select(item => item with
            {
                Excerpt = Regex.Replace(item.Excerpt,
                    "\\[ATTACH(?:\\s[^\\]\\r\\n]*)?\\]\\d+\\[/ATTACH\\]|\\[/?(?:B|I|U|S|HEADING|URL)(?:=[^\\]\\r\\n]*)?\\]",
                    "", RegexOptions.IgnoreCase).Trim()
            }).ToList()
        };
    }

    public async Task<RealmPage> Realms(CancellationToken ct)
    {
        // Realms come from the API origin, must be JSON and may number at most 32.
        var result = await Get<RealmPage>(new Uri(api, "/api/v1/realms"), ct);
        if (result.Items is null || result.Items.Count > 32)
            throw new InvalidDataException("Неверный список миров.");
        var identities = new HashSet<int>();
        foreach (var realm in result.Items)
        {
            // PlayersOnline follows the flag: when PlayersAvailable is true it must be non-null
            // and at least 0, and when false it must be null. Offline and unreachable realms may
            // not report players, while reachable and unknown ones may.
            if (realm is null || realm.Id < 1 || !identities.Add(realm.Id) ||
                realm.Name is null || realm.Name.Length > 2048 ||
                realm.Status is not ("offline" or "reachable" or "unreachable" or "unknown") ||
                (realm.PlayersAvailable ? realm.PlayersOnline is null or < 0 :
                    realm.PlayersOnline is not null) ||
                realm.Status is "offline" or "unreachable" && realm.PlayersAvailable)
                throw new InvalidDataException("Неверный статус мира.");
        }
        return result;
    }
    public void Dispose() => http.Dispose();
}
