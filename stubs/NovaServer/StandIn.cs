// Stand-in for the game's site, account API and update host, which can't be had here. State is
// in memory, seeded from data.json; every answer is computed from that data and the request.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.FileProviders;
using Nova.Core;

namespace Nova.StandIn;

public static class StandIn
{
    sealed record Category(int Id, string Slug, string Title);
    sealed record Article(int Id, string Slug, string Category, string Title, string Excerpt, DateTimeOffset PublishedAt);
    sealed record Realm(int Id, string Name, string Status, int? PlayersOnline);
    sealed record Account(int Id, string Username, string Password, string Email, decimal Donate, decimal Vote, long Xp);
    sealed record Data(int RequestLifetimeSeconds, int SessionLifetimeDays, List<long> LoyaltyLevels,
        List<Category> Categories, List<Article> News, List<Realm> Realms, List<Account> Accounts);
    sealed record LoginRequest(string Challenge, DateTimeOffset Expires, int? AccountId = null);
    sealed record Session(int AccountId, DateTimeOffset Expires);
    sealed record StartBody(string? Challenge);
    sealed record PollBody(string? Id, string? Verifier);
    sealed record ConfirmBody(string? Id, string? Username, string? Password);

    const string Cookie = "nova_session";
    static readonly Regex Hex64 = new("\\A[a-f0-9]{64}\\z");

    /// <summary>
    /// Options (command line or configuration): --urls, --Certificate and --CertificateKey (PEM
    /// files for HTTPS), --Root (the release folder served), --Data (seed, data.json beside the
    /// program by default), and to publish a client folder at start: --Client, --PrivateKey and
    /// --Configuration (where the launcher configuration for this server is written); to publish
    /// a launcher build as the launcher release: --Launcher, --LauncherRevision, --LauncherVersion
    /// and --PrivateKey.
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        var settings = builder.Configuration;
        builder.WebHost.UseKestrelHttpsConfiguration();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https =>
            https.ServerCertificate = System.Security.Cryptography.X509Certificates.X509Certificate2.CreateFromPemFile(
                settings["Certificate"] ?? throw new ArgumentException("--Certificate"), settings["CertificateKey"])));
        var app = builder.Build();

        var data = JsonSerializer.Deserialize<Data>(File.ReadAllBytes(settings["Data"] ?? Path.Combine(AppContext.BaseDirectory, "data.json")), Format.Json)!;
        var root = Path.GetFullPath(settings["Root"] ?? throw new ArgumentException("--Root"));
        Directory.CreateDirectory(root);
        var requests = new ConcurrentDictionary<string, LoginRequest>();
        var sessions = new ConcurrentDictionary<string, Session>();

        string PrivateKey() => File.ReadAllText(settings["PrivateKey"] ?? throw new ArgumentException("--PrivateKey"));
        if (settings["Client"] is { } client)
            app.Lifetime.ApplicationStarted.Register(() => Publish(client, root, PrivateKey(), settings["Configuration"], app.Urls.First()));
        if (settings["Launcher"] is { } launcher)
            PublishLauncher(launcher, long.Parse(settings["LauncherRevision"] ?? throw new ArgumentException("--LauncherRevision")),
                settings["LauncherVersion"] ?? throw new ArgumentException("--LauncherVersion"), root, PrivateKey());

        // Update host: the release folder with byte ranges, stored bytes as they are.
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(root), ServeUnknownFileTypes = true, DefaultContentType = "application/octet-stream"
        });

        static IResult Error(string code, int status) => Results.Json(new { error = code }, statusCode: status);
        string Origin(HttpRequest request) => $"{request.Scheme}://{request.Host}";
        Account? SignedIn(HttpRequest request) =>
            request.Cookies.TryGetValue(Cookie, out var token) && sessions.TryGetValue(token, out var session) && session.Expires > DateTimeOffset.UtcNow
                ? data.Accounts.Find(a => a.Id == session.AccountId) : null;

        app.MapGet("/api/news", (HttpRequest request, int page, int limit, string? category) =>
        {
            if (page < 1 || limit is < 1 or > 50) return Error("invalid_request", 400);
            var categories = data.Categories.Select(c => new NewsCategory(c.Id, c.Slug, c.Title)).ToList();
            var selected = data.News.Where(n => category is null || n.Category == category).OrderByDescending(n => n.PublishedAt).ToList();
            var items = selected.Skip((page - 1) * limit).Take(limit).Select(n => new NewsItem(n.Id, n.Title, n.Excerpt, n.PublishedAt,
                categories.Find(c => c.Slug == n.Category)!, $"{Origin(request)}/threads/{n.Slug}.{n.Id}/", null!)).ToList();
            return Results.Json(new NewsPage(page, limit, selected.Count, items, categories));
        });

        app.MapGet("/account", () => Results.Content(AccountPage, "text/html; charset=utf-8"));

        app.MapPost("/api/v1/launcher/start", (StartBody body) =>
        {
            if (body.Challenge is null || !Hex64.IsMatch(body.Challenge)) return Error("launcher_request_invalid", 400);
            var id = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            requests[id] = new LoginRequest(body.Challenge, DateTimeOffset.UtcNow.AddSeconds(data.RequestLifetimeSeconds));
            return Results.Json(new { id, expiresIn = data.RequestLifetimeSeconds });
        });

        // The browser's part: the signed-in user confirms the request shown on /account.
        app.MapPost("/api/v1/launcher/confirm", (ConfirmBody body) =>
        {
            if (body.Id is null || !requests.TryGetValue(body.Id, out var pending) || pending.Expires <= DateTimeOffset.UtcNow)
                return Error("launcher_request_invalid", 400);
            var account = data.Accounts.Find(a => string.Equals(a.Username, body.Username, StringComparison.OrdinalIgnoreCase) && a.Password == body.Password);
            if (account is null) return Error("credentials_invalid", 401);
            requests[body.Id] = pending with { AccountId = account.Id };
            return Results.Json(new { confirmed = true });
        });

        app.MapPost("/api/v1/launcher/poll", (HttpResponse response, PollBody body) =>
        {
            // The verifier must be the text whose SHA-256 is the challenge given at start.
            if (body.Id is null || body.Verifier is null || !requests.TryGetValue(body.Id, out var pending) || pending.Expires <= DateTimeOffset.UtcNow ||
                Convert.ToHexStringLower(SHA256.HashData(Encoding.ASCII.GetBytes(body.Verifier))) != pending.Challenge)
                return Error("launcher_request_invalid", 400);
            if (pending.AccountId is not { } accountId) return Results.Json(new { pending = true, account = (object?)null });
            requests.TryRemove(body.Id, out _);
            var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            var expires = DateTimeOffset.UtcNow.AddDays(data.SessionLifetimeDays);
            sessions[token] = new Session(accountId, expires);
            response.Cookies.Append(Cookie, token, new CookieOptions { Path = "/", Secure = true, HttpOnly = true, SameSite = SameSiteMode.Strict, Expires = expires });
            var account = data.Accounts.Find(a => a.Id == accountId)!;
            return Results.Json(new { pending = false, account = new PortalAccount(account.Id, account.Username) });
        });

        app.MapPost("/api/v1/auth/me", (HttpRequest request) =>
            SignedIn(request) is { } account ? Results.Json(new AccountResponse(new PortalAccount(account.Id, account.Username))) : Error("session_invalid", 401));

        app.MapPost("/api/v1/auth/logout", (HttpRequest request, HttpResponse response) =>
        {
            if (SignedIn(request) is null) return Error("session_invalid", 401);
            sessions.TryRemove(request.Cookies[Cookie]!, out _);
            response.Cookies.Delete(Cookie, new CookieOptions { Path = "/", Secure = true, HttpOnly = true });
            return Results.Json(new { ok = true });
        });

        app.MapPost("/api/v1/account/overview", (HttpRequest request) =>
        {
            if (SignedIn(request) is not { } account) return Error("session_invalid", 401);
            // The level is the number of thresholds reached; the bar runs from its threshold to the next.
            var level = data.LoyaltyLevels.Count(threshold => threshold <= account.Xp);
            var current = data.LoyaltyLevels[Math.Max(0, level - 1)];
            var next = level < data.LoyaltyLevels.Count ? data.LoyaltyLevels[level] : current;
            var at = account.Email.IndexOf('@');
            return Results.Json(new
            {
                profile = new { id = account.Id, username = account.Username, maskedEmail = account.Email[..1] + "***" + account.Email[at..] },
                wallet = new
                {
                    available = true,
                    balances = new { donate = account.Donate, vote = account.Vote },
                    loyalty = new { level, xp = account.Xp, currentXp = current, nextXp = next }
                }
            });
        });

        app.MapGet("/api/v1/realms", () => Results.Json(new RealmPage(data.Realms.Select(r =>
            new RealmInfo(r.Id, r.Name, r.Status, r.Status == "reachable" ? r.PlayersOnline : null, r.Status == "reachable" && r.PlayersOnline is not null)).ToList())));

        return app;
    }

    /// <summary>
    /// Publishes a client folder as a signed release of whole-file objects in root, each MPQ
    /// archive with its member list, and writes the launcher configuration that points at this
    /// server with the matching public key.
    /// </summary>
    public static void Publish(string client, string root, string privateKey, string? configuration, string origin)
    {
        client = Path.GetFullPath(client);
        var files = new List<GameFile>();
        foreach (var path in Updater.EnumerateFiles(client))
        {
            var relative = Path.GetRelativePath(client, path).Replace('\\', '/');
            if (relative.StartsWith(".nova/", StringComparison.OrdinalIgnoreCase)) continue;
            List<MpqMember>? members = null;
            if (relative.EndsWith(".mpq", StringComparison.OrdinalIgnoreCase))
            {
                // The launcher builds a missing archive from its members and mends a changed one.
                // List leaves out the archive's own internal files.
                members = [];
                using var archive = MpqArchive.Open(path);
                var extracted = Path.GetTempFileName();
                foreach (var (name, locale, _) in archive.List())
                {
                    File.Delete(extracted);
                    archive.Extract(name, locale, extracted);
                    members.Add(new MpqMember(name, Store(extracted, root, "objects"), locale));
                }
                File.Delete(extracted);
            }
            files.Add(new GameFile(relative, Store(path, root, "objects"), [], members));
        }
        var executable = files.Any(f => f.Path == "Nova.exe") ? "Nova.exe" : "Wow.exe";
        var revision = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        File.WriteAllBytes(Path.Combine(root, "release.json"),
            Format.Sign(new Manifest(1, revision, revision.ToString(), files, false, executable), privateKey));
        if (configuration is null) return;
        using var rsa = RSA.Create();
        rsa.ImportFromPem(privateKey);
        File.WriteAllText(configuration, JsonSerializer.Serialize(new
        {
            Title = "Nova Launcher (stand-in)", UpdateUrl = origin + "/", PublicKeyFile = "release.pem",
            PublicKeyPem = rsa.ExportSubjectPublicKeyInfoPem(), ApiUrl = origin + "/", SiteOrigin = origin + "/", ManifestPath = "release.json"
        }, Format.Json));
    }

    /// <summary>
    /// Publishes a launcher build as the signed launcher release that LauncherSelfUpdate.Check
    /// reads, its file stored under updates/objects/&lt;sha256&gt;.
    /// </summary>
    static void PublishLauncher(string launcher, long revision, string version, string root, string privateKey)
    {
        var full = Store(launcher, root, "updates/objects");
        Directory.CreateDirectory(Path.Combine(root, "launcher"));
        File.WriteAllBytes(Path.Combine(root, "launcher/release.json"), LauncherReleaseFormat.Sign(new LauncherRelease(1, revision, version, full), privateKey));
    }

    /// <summary>Stores a file once under root/folder/&lt;sha256&gt;; the blob's address is relative to root.</summary>
    static Blob Store(string path, string root, string folder)
    {
        var bytes = File.ReadAllBytes(path);
        var sha = Convert.ToHexStringLower(SHA256.HashData(bytes));
        var target = Path.Combine(Directory.CreateDirectory(Path.Combine(root, folder)).FullName, sha);
        if (!File.Exists(target)) File.WriteAllBytes(target, bytes);
        return new Blob(sha, bytes.Length, folder + "/" + sha);
    }

    const string AccountPage = """
        <!doctype html>
        <html lang="ru"><meta charset="utf-8"><title>Nova — вход в лаунчер</title>
        <body>
        <h1>Вход в лаунчер</h1>
        <p id="code"></p>
        <form id="form"><input name="username" placeholder="Логин"> <input name="password" type="password" placeholder="Пароль">
        <button>Подтвердить вход</button></form>
        <p id="state"></p>
        <script>
        const id = new URLSearchParams(location.hash.slice(1)).get("launcher") || "";
        document.getElementById("code").textContent = id ? "Код " + id.slice(0, 8).toUpperCase() : "Нет запроса входа.";
        document.getElementById("form").onsubmit = async event => {
          event.preventDefault();
          const form = new FormData(event.target);
          const response = await fetch("/api/v1/launcher/confirm", { method: "POST", headers: { "Content-Type": "application/json" },
            body: JSON.stringify({ id, username: form.get("username"), password: form.get("password") }) });
          document.getElementById("state").textContent = response.ok ? "Вход подтверждён. Вернитесь в лаунчер." : "Не удалось подтвердить вход.";
        };
        </script>
        </body></html>
        """;
}
