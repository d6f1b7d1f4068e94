/*
 * Tests ClientCheck.Run on a temporary client folder that holds a two-file release. It covers a
 * clean pass with its progress reports, and finding missing, changed and unexpected files in one
 * run. It covers a cache that lets quick mode skip hashing until a file changes behind it. It also
 * covers the manifest rules that refuse a wrong signing key, paths outside the client or inside
 * .nova, and a release without its executable.
 */
using System.Text;
using Nova.Core;

namespace Nova.Core.Tests;

public class ClientCheckTests
{
    static readonly byte[] Exe = Encoding.ASCII.GetBytes("game executable");
    static readonly byte[] Data = Encoding.ASCII.GetBytes("common data");

    static Manifest Release() => TestClient.Release([TestClient.Entry("Wow.exe", Exe), TestClient.Entry("Data/common.dat", Data)]);

    static TestClient CleanClient()
    {
        var client = new TestClient();
        client.Write("Wow.exe", Exe);
        client.Write("Data/common.dat", Data);
        return client;
    }

    [Fact]
    public async Task CleanClientPassesAndReportsVerifyingProgress()
    {
        using var client = CleanClient();
        var reports = new List<Status>();
        // SyncProgress runs each report on this thread, so reports[^1] is the last report Run
        // made.
        var result = await ClientCheck.Run(client.Root, Release(), new SyncProgress(reports.Add), CancellationToken.None);
        Assert.True(result.IsClean);
        Assert.Equal("Wow.exe", result.GameExecutable);
        var last = reports[^1];
        Assert.Equal(UpdatePhase.Verifying, last.Phase);
        // Both release files count as checked, and every byte of the client counts as done.
        Assert.Equal((2, 2), (last.FilesChecked, last.FilesTotal));
        Assert.Equal(last.ClientTotal, last.ClientDone);
    }

    [Fact]
    public async Task FindsMissingChangedAndUnexpectedFiles()
    {
        using var client = CleanClient();
        File.Delete(Path.Combine(client.Root, "Wow.exe"));
        client.Write("Data/common.dat", Encoding.ASCII.GetBytes("COMMON DATA"));
        client.Write("Data/extra.mpq", [1, 2, 3]);
        client.Write("Screenshots/shot.jpg", [4]);
        // With stopOnMismatch false, all three lists are filled. The screenshot is not reported as
        // unexpected; only the archive under Data is.
        var result = await ClientCheck.Run(client.Root, Release(), null, CancellationToken.None, stopOnMismatch: false);
        Assert.Equal(["Wow.exe"], result.Missing);
        Assert.Equal(["Data/common.dat"], result.Changed);
        Assert.Equal(["Data/extra.mpq"], result.Unexpected);
    }

    [Fact]
    public async Task QuickCheckTrustsTheCacheUntilAFileChangesBehindIt()
    {
        using var client = CleanClient();
        var cache = new ClientCheckCache();
        // A full run fills the cache and marks every entry verified.
        Assert.True((await ClientCheck.Run(client.Root, Release(), null, CancellationToken.None, cache)).IsClean);
        Assert.All(cache.Files.Values, file => Assert.True(file.Verified));
        Assert.True((await ClientCheck.Run(client.Root, Release(), null, CancellationToken.None, cache, quick: true)).IsClean);

        // Same size, new content and write time: quick mode flags it without reading it, and
        // verifySuspect confirms it by hash.
        var path = client.Write("Data/common.dat", Encoding.ASCII.GetBytes("COMMON DATA"));
        // Moves the write time ahead, so it no longer matches the cached entry.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(5));
        Assert.Equal(["Data/common.dat"], (await ClientCheck.Run(client.Root, Release(), null, CancellationToken.None, cache, quick: true)).Changed);
        Assert.Equal(["Data/common.dat"], (await ClientCheck.Run(client.Root, Release(), null, CancellationToken.None, cache, quick: true, verifySuspect: true)).Changed);
    }

    [Fact]
    public void ManifestRulesRejectBadSignaturesPathsAndExecutables()
    {
        var signed = Format.Sign(new Manifest(1, 1, "3.3.5", [TestClient.Entry("Wow.exe", Exe)], false), TestClient.PrivatePem);
        using var other = System.Security.Cryptography.RSA.Create(2048);
        // A manifest signed with the test key fails verification against any other public key.
        Assert.Throws<InvalidDataException>(() => Format.Verify(signed, other.ExportSubjectPublicKeyInfoPem()));

        // Each release here breaks one rule: a path that leaves the root, a path inside the work
        // folder, or a release without Wow.exe.
        Assert.Throws<InvalidDataException>(() => TestClient.Release([TestClient.Entry("Wow.exe", Exe), TestClient.Entry("../outside.dll", Data)]));
        Assert.Throws<InvalidDataException>(() => TestClient.Release([TestClient.Entry("Wow.exe", Exe), TestClient.Entry(".nova/revision.txt", Data)]));
        Assert.Throws<InvalidDataException>(() => TestClient.Release([TestClient.Entry("Data/common.dat", Data)]));
    }
}

/// <summary>Reports on the calling thread, so a test sees every report before Run returns.</summary>
sealed class SyncProgress(Action<Status> report) : IProgress<Status>
{
    /// <summary>
    /// Calls the delegate directly rather than posting it, as Progress&lt;T&gt; would.
    /// </summary>
    public void Report(Status value) => report(value);
}
