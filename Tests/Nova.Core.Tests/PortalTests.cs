/*
 * Tests PortalClient against a local test server shared by the collection. It covers paged news by
 * category, realm status, browser sign-in with a session that a new client can restore, logout,
 * and the mapping of an API error to a message.
 */
using System.Net;
using System.Net.Http.Json;
using Nova.Core;

namespace Nova.Core.Tests;

[Collection("stand-in")]
public class PortalTests(StandInServer server)
{
    PortalClient Portal() => new(server.Origin + "/", server.Origin + "/");

    [Fact]
    public async Task NewsPagesAndCategories()
    {
        using var portal = Portal();
        var first = await portal.News(1, "news", CancellationToken.None);
        // Page 1 holds 3 of the 4 news items, so page 2 holds the one that remains.
        Assert.Equal((1, 3, 4), (first.Page, first.Limit, first.Total));
        Assert.Equal([107, 106, 104], first.Items.Select(i => i.Id));
        Assert.Equal(["news", "updates", "events"], first.Categories.Select(c => c.Slug));
        // Every item's link must be accepted as an article URL by the same client.
        Assert.All(first.Items, item => Assert.True(portal.IsArticleUrl(item.Url)));

        var second = await portal.News(2, "news", CancellationToken.None);
        // Markup is stripped from excerpts.
        Assert.Equal("Nova открывает двери.", Assert.Single(second.Items).Excerpt);

        var updates = await portal.News(1, "updates", CancellationToken.None);
        // Another category returns only its own items.
        Assert.Equal([105, 102], updates.Items.Select(i => i.Id));
    }

    [Fact]
    public async Task RealmStatus()
    {
        using var portal = Portal();
        var realms = (await portal.Realms(CancellationToken.None)).Items;
        Assert.Equal(3, realms.Count);
        Assert.Equal(("reachable", 412, true), (realms[0].Status, realms[0].PlayersOnline, realms[0].PlayersAvailable));
        // An offline realm has no player count and marks players as unavailable.
        Assert.Equal(("offline", null, false), (realms[2].Status, realms[2].PlayersOnline, realms[2].PlayersAvailable));
    }

    [Fact]
    public async Task BrowserSignInSessionOverviewAndLogout()
    {
        string session;
        using (var portal = Portal())
        {
            var login = await portal.StartBrowserLogin(CancellationToken.None);
            // The browser URL puts the login id after #launcher= on the /account page.
            Assert.StartsWith(server.Origin + "/account#launcher=" + login.Id, login.Url.AbsoluteUri);
            await Confirm(login.Id, "tester", "nova-test");
            // Completes after the browser side has confirmed the id with a username and password.
            var account = await portal.CompleteBrowserLogin(login, CancellationToken.None);
            Assert.Equal("tester", account.Username);
            session = Assert.IsType<string>(portal.SessionToken);
        }

        // As the launcher does at its next start.
        using var restored = Portal();
        // A fresh client given only the saved token acts as the signed-in account.
        restored.RestoreSession(session);
        Assert.Equal("tester", (await restored.Me(CancellationToken.None)).Account.Username);
        var overview = await restored.Overview(CancellationToken.None);
        Assert.Equal("t***@example.invalid", overview.GetProperty("profile").GetProperty("maskedEmail").GetString());
        var loyalty = overview.GetProperty("wallet").GetProperty("loyalty");
        Assert.Equal((2, 1000, 2500), (loyalty.GetProperty("level").GetInt32(), loyalty.GetProperty("currentXp").GetInt32(), loyalty.GetProperty("nextXp").GetInt32()));

        await restored.Logout(CancellationToken.None);
        // After logout, the token is refused with 401 and a message asking the user to sign in
        // again.
        var refused = await Assert.ThrowsAsync<PortalAccountException>(() => restored.Me(CancellationToken.None));
        Assert.Equal((HttpStatusCode.Unauthorized, "Войдите в аккаунт снова."), (refused.Status, refused.Message));
    }

    [Fact]
    public async Task ApiErrorCodesAreMappedToMessages()
    {
        using var portal = Portal();
        var login = await portal.StartBrowserLogin(CancellationToken.None);
        await Confirm(login.Id, "tester", "nova-test");
        // A verifier that does not match the challenge sent at start.
        var refused = await Assert.ThrowsAsync<PortalAccountException>(() =>
            portal.CompleteBrowserLogin(login with { Verifier = new string('0', 64) }, CancellationToken.None));
        Assert.Equal("Запрос входа истёк. Начните вход заново.", refused.Message);
        // A refused completion leaves no session token.
        Assert.Null(portal.SessionToken);
    }

    /// <summary>The browser's part of the sign-in, as the /account page does it.</summary>
    async Task Confirm(string id, string username, string password)
    {
        // A separate HttpClient posts the id and credentials to the confirm endpoint, as the
        // browser would.
        using var browser = new HttpClient();
        using var response = await browser.PostAsJsonAsync(server.Origin + "/api/v1/launcher/confirm", new { id, username, password });
        // A failed confirmation fails the test here, before the launcher side runs.
        response.EnsureSuccessStatusCode();
    }
}
