/*
 * Checks that Updater accepts only releases signed with TestClient's key from the shared
 * StandInServer, falling back to a second origin when the first has no release or carries a
 * foreign signature, and that a downloaded launcher build replaces the installed one only when its
 * SHA-256 matches.
 */
using System.Security.Cryptography;
using System.Text;
using Nova.Core;

namespace Nova.Core.Tests;

[Collection("stand-in")]
public class ReleaseTests(StandInServer server)
{
    [Fact]
    public async Task SignedReleaseFromTheUpdateHost()
    {
        using var updater = new Updater(server.Origin + "/", TestClient.PublicPem, "");
        var release = await updater.ReadRelease(CancellationToken.None);
        // Sorted, so the check does not depend on the order of Files in the manifest.
        Assert.Equal(["Data/common.dat", "Wow.exe"], release.Files.Select(f => f.Path).Order());
        Assert.Equal("Wow.exe", release.GameExecutable);
    }

    [Fact]
    public async Task ReleaseFromTheFallbackWhenTheFirstOriginFails()
    {
        // One origin has no release, another serves one signed with a key that is not ours.
        using var forger = RSA.Create(2048);
        File.WriteAllBytes(Path.Combine(server.Folder("forged"), "release.json"),
            Format.Sign(new Manifest(1, 9, "9", [TestClient.Entry("Wow.exe", [9])], false), forger.ExportPkcs8PrivateKeyPem()));
        // Both failing origins end at the fallback: a count of 2 is the StandInServer client's
        // release, not the one-file forged release.
        foreach (var failing in new[] { "/missing/", "/forged/" })
        {
            using var updater = new Updater(server.Origin + failing, TestClient.PublicPem, "", fallbackUrl: server.Origin + "/");
            Assert.Equal(2, (await updater.ReadRelease(CancellationToken.None)).Files.Count);
        }
        using var alone = new Updater(server.Origin + "/forged/", TestClient.PublicPem, "");
        // With no fallback, the foreign signature surfaces as InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => alone.ReadRelease(CancellationToken.None));
    }

    [Fact]
    public async Task LauncherSelfUpdateIsVerifiedFetchedAndSwappedIn()
    {
        // The launcher release that the stand-in publishes, as LauncherSelfUpdate.Check and Apply take it.
        using var http = new HttpClient();
        var origin = new Uri(server.Origin + "/");
        var release = LauncherReleaseFormat.Verify(await http.GetByteArrayAsync(new Uri(origin, "launcher/release.json")), TestClient.PublicPem);
        using var install = new TestClient();
        // The staged file is named by the release hash and placed under the install root.
        var stage = Path.Combine(install.Root, ".nova-launcher-update", release.Full.Sha256 + ".exe");
        await new Downloader(http, origin).Fetch(release.Full, stage, CancellationToken.None);
        var target = install.Write("NovaLauncher.exe", Encoding.ASCII.GetBytes("launcher build 1"));

        // A wrong expected hash, here 64 zeros, throws IOException and leaves the target
        // untouched.
        await Assert.ThrowsAsync<IOException>(() => LauncherInstaller.Replace(stage, target, new string('0', 64)));
        Assert.Equal("launcher build 1", File.ReadAllText(target));
        await LauncherInstaller.Replace(stage, target, release.Full.Sha256);
        Assert.Equal(StandInServer.LauncherBuild, File.ReadAllText(target));
    }
}
