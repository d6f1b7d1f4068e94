/*
 * Runs Updater.Update end to end against release folders that each test publishes on the shared
 * StandInServer: a fresh install, a patched and resumed update, plans refused before any change, a
 * cancelled update finished later, and MPQ archives mended from members or packed parts or built
 * from a folder published by StandIn.Publish. Serve writes the objects and a manifest signed with
 * TestClient's key, always at revision 42. AssertUpToDate then confirms the result with a full
 * check, a cached quick check, an empty transfer and the stored revision. The MPQ tests return
 * early when MpqTests.Refused() is true.
 */
using System.Diagnostics;
using System.Text.Json;
using Nova.Core;

namespace Nova.Core.Tests;

[Collection("stand-in")]
public class UpdateTests(StandInServer server)
{
    /// <summary>
    /// Fixed seeds make each buffer repeatable, and different seeds keep blobs of equal size, such
    /// as data and old below, from sharing a SHA-256.
    /// </summary>
    static byte[] Bytes(int size, int seed) { var bytes = new byte[size]; new Random(seed).NextBytes(bytes); return bytes; }

    /// <summary>
    /// A release folder on the update host: the signed release and the objects given.
    /// </summary>
    string Serve(string name, IEnumerable<GameFile> files, IEnumerable<byte[]> objects, bool cleanUnknownMpq = false)
    {
        var folder = server.Folder(name);
        Directory.CreateDirectory(Path.Combine(folder, "objects"));
        // Each object is written at objects/<sha256>, the address BlobOf gives, so only the
        // buffers passed in can be downloaded; a blob listed in files but left out here is
        // unavailable from the host.
        foreach (var bytes in objects) File.WriteAllBytes(Path.Combine(folder, "objects", TestClient.BlobOf(bytes).Sha256), bytes);
        File.WriteAllBytes(Path.Combine(folder, "release.json"),
            Format.Sign(new Manifest(1, 42, "1.2", files.ToList(), cleanUnknownMpq), TestClient.PrivatePem));
        return server.Origin + "/" + name + "/";
    }

    /// <summary>After an update the client checks clean, also quickly from the updater's cache, and nothing is left to download.</summary>
    static async Task AssertUpToDate(Updater updater, string root)
    {
        var release = await updater.ReadRelease(CancellationToken.None);
        Assert.True((await ClientCheck.Run(root, release, null, CancellationToken.None)).IsClean);
        // The quick run reads updater.VerifiedCache, so it passes only if the cache recorded after
        // the update agrees with the files.
        Assert.True((await ClientCheck.Run(root, release, null, CancellationToken.None, updater.VerifiedCache, quick: true)).IsClean);
        Assert.Equal(0, (await updater.CheckTransfer(root, release, null, CancellationToken.None)).Total);
        // Serve always signs revision 42, which the update must write to .nova/revision.txt.
        Assert.Equal("42", File.ReadAllText(Path.Combine(root, ".nova/revision.txt")));
    }

    [Fact]
    public async Task NewInstallReportsItsPhasesAndRemovesUnknownArchives()
    {
        // Totals traced below: 5000 + 70000 + 23 bytes of realmlist text give 75023.
        byte[] exe = Bytes(5000, 1), data = Bytes(70000, 2), realm = "set realmlist 127.0.0.1"u8.ToArray();
        var url = Serve("fresh", [TestClient.Entry("Wow.exe", exe), TestClient.Entry("Data/common.mpq", data), TestClient.Entry("Data/enUS/realmlist.wtf", realm)], [exe, data, realm], cleanUnknownMpq: true);
        using var client = new TestClient();
        // This MPQ is absent from the release; with cleanUnknownMpq set, the update must delete
        // it.
        client.Write("Data/enUS/patch-enUS-9.mpq", [9]);
        var reports = new List<Status>();
        using var updater = new Updater(url, TestClient.PublicPem, "", new SyncProgress(reports.Add));

        await updater.Update(client.Root, CancellationToken.None, null);

        Assert.False(File.Exists(Path.Combine(client.Root, "Data/enUS/patch-enUS-9.mpq")));
        Assert.Equal("Wow.exe", updater.GameExecutable);
        // Distinct keeps first appearances in order, so each phase must first be reported in this
        // sequence.
        Assert.Equal([UpdatePhase.Verifying, UpdatePhase.Downloading, UpdatePhase.Installing, UpdatePhase.Done], reports.Select(r => r.Phase).Distinct());
        // Nothing existed locally, so the final report counts all 75023 bytes as both transferred
        // and total.
        Assert.Equal((75023L, 75023L), (reports[^1].TransferDone!.Value, reports[^1].TransferTotal!.Value));
        await AssertUpToDate(updater, client.Root);
    }

    [Fact]
    public async Task UpdateByPatchAndResumedDownload()
    {
        byte[] old = Bytes(200_000, 3), exe = (byte[])old.Clone(), data = Bytes(90_000, 4);
        // Flipping one byte makes exe differ from old, so xdelta3 yields a small patch against
        // old.
        exe[1000] ^= 0xff;
        using var work = new TestClient();
        var oldPath = work.Write("old", old);
        var newPath = work.Write("new", exe);
        var patchPath = Path.Combine(work.Root, "patch");
        // Builds the patch with xdelta3 from PATH: -e encodes, and -s names the source file.
        using (var xdelta = Process.Start("xdelta3", ["-e", "-s", oldPath, newPath, patchPath])) await xdelta.WaitForExitAsync();
        var patch = File.ReadAllBytes(patchPath);
        // Only the patch and the data file are served: the whole executable is never fetched.
        var url = Serve("patch", [new GameFile("Wow.exe", TestClient.BlobOf(exe), [new Delta(TestClient.BlobOf(old).Sha256, TestClient.BlobOf(patch))]),
            TestClient.Entry("Data/common.dat", data)], [patch, data]);
        using var client = new TestClient();
        client.Write("Wow.exe", old);
        // A partial download of data, named by its SHA-256 with a .part suffix, holding its first
        // 40000 bytes.
        client.Write(".nova/" + TestClient.BlobOf(data).Sha256 + ".part", data[..40_000]);
        var reports = new List<Status>();
        using var updater = new Updater(url, TestClient.PublicPem, "/usr/bin/xdelta3", new SyncProgress(reports.Add));
        var release = await updater.ReadRelease(CancellationToken.None);
        // Already done is 40000 from the part; the total is the patch plus all 90000 data bytes,
        // since the local Wow.exe matches the delta's base and the 200000-byte executable is not
        // counted.
        Assert.Equal((40_000L, patch.Length + 90_000L), await updater.CheckTransfer(client.Root, release, null, CancellationToken.None));

        await updater.Update(client.Root, CancellationToken.None, null);

        // The first download report already counts the 40000 bytes, so the part is resumed rather
        // than fetched again.
        Assert.Equal(40_000L, reports.First(r => r.Phase == UpdatePhase.Downloading).TransferDone);
        Assert.Equal(exe, File.ReadAllBytes(Path.Combine(client.Root, "Wow.exe")));
        await AssertUpToDate(updater, client.Root);
    }

    [Fact]
    public async Task UnavailablePlansStopTheUpdateBeforeAnythingChanges()
    {
        byte[] exe = Bytes(100, 5), archive = Bytes(300, 6);
        var url = Serve("unavailable", [TestClient.Entry("Wow.exe", exe), TestClient.Entry("Data/common.mpq", archive)], [exe, archive]);
        using var client = new TestClient();
        client.Write("Data/common.mpq", [1]);
        // With requireMpqMembers set, the local Data/common.mpq differs from the release and its
        // entry has neither members nor a packed index, so the update must stop.
        using var updater = new Updater(url, TestClient.PublicPem, "", requireMpqMembers: true);
        var error = await Assert.ThrowsAsync<IOException>(() => updater.Update(client.Root, CancellationToken.None, null));
        Assert.StartsWith("Для пофайлового обновления", error.Message);
        // Wow.exe, whose object is available, was not written either: the refusal comes before any
        // download or install.
        Assert.False(File.Exists(Path.Combine(client.Root, "Wow.exe")));

        var unnamed = Serve("unnamed", [TestClient.Entry("Wow.exe", exe),
            new GameFile("Data/common.mpq", TestClient.BlobOf(archive), [], [new MpqMember("File00000001.blp", TestClient.BlobOf(exe))])], [exe]);
        using var second = new Updater(unnamed, TestClient.PublicPem, "");
        error = await Assert.ThrowsAsync<IOException>(() => second.Update(client.Root, CancellationToken.None, null));
        Assert.StartsWith("В MPQ есть запись без исходного имени", error.Message);
    }

    [Fact]
    public async Task CancelledPartWayLeavesTheClientAsItWasThenFinishes()
    {
        byte[] exe = Bytes(3000, 7), data = Bytes(4000, 8), old = Bytes(4000, 9);
        var url = Serve("cancel", [TestClient.Entry("Data/common.dat", data), TestClient.Entry("Wow.exe", exe)], [exe, data]);
        using var client = new TestClient();
        // This file has the same size as data but different bytes, so it must be replaced.
        client.Write("Data/common.dat", old);
        using var cancel = new CancellationTokenSource();
        // Cancelled once the first file is downloaded.
        using (var updater = new Updater(url, TestClient.PublicPem, "", new SyncProgress(s => { if (s.ClientDone >= data.Length) cancel.Cancel(); })))
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => updater.Update(client.Root, cancel.Token, null));
        // Cancelling at a ClientDone of 4000 bytes leaves the installed files untouched and
        // Wow.exe absent, while the downloaded data is kept as .nova/<sha256>.ready.
        Assert.Equal(old, File.ReadAllBytes(Path.Combine(client.Root, "Data/common.dat")));
        Assert.False(File.Exists(Path.Combine(client.Root, "Wow.exe")));
        Assert.True(File.Exists(Path.Combine(client.Root, ".nova", TestClient.BlobOf(data).Sha256 + ".ready")));

        using var again = new Updater(url, TestClient.PublicPem, "");
        var release = await again.ReadRelease(CancellationToken.None);
        // Only the 3000-byte executable remains to transfer, so the ready file is reused.
        Assert.Equal(exe.Length, (await again.CheckTransfer(client.Root, release, null, CancellationToken.None)).Total);
        await again.Update(client.Root, CancellationToken.None, null);
        await AssertUpToDate(again, client.Root);
    }

    [Fact]
    public async Task ArchiveUpdatedByItsMissingMembers()
    {
        // Skipped when MPQ archives can't be made here.
        if (MpqTests.Refused()) return;
        using var client = new TestClient();
        client.Write("Wow.exe", [1]);
        client.Mpq("Data/patch-4.mpq", ("Interface/Nova.lua", 0, "old"), ("Sound/Greeting.txt", 0, "hello"));
        using var reference = new TestClient();
        // The reference changes Interface/Nova.lua and adds a 0x419 locale of Sound/Greeting.txt;
        // the unchanged hello member has the same blob as the local copy.
        var members = reference.Mpq("Data/patch-4.mpq", ("Interface/Nova.lua", 0, "new"), ("Sound/Greeting.txt", 0, "hello"), ("Sound/Greeting.txt", 0x419, "привет"));
        // Only the new and 0x419 contents are served, not the archive or hello, so the update can
        // succeed only by reusing the local member and adding the two downloaded ones.
        var url = Serve("members", [TestClient.Entry("Wow.exe", [1]),
            new GameFile("Data/patch-4.mpq", TestClient.BlobOf(File.ReadAllBytes(Path.Combine(reference.Root, "Data/patch-4.mpq"))), [], members)],
            ["new"u8.ToArray(), "привет"u8.ToArray()]);
        using var updater = new Updater(url, TestClient.PublicPem, "", requireMpqMembers: true);
        await updater.Update(client.Root, CancellationToken.None, null);
        await AssertUpToDate(updater, client.Root);
    }

    [Fact]
    public async Task ArchiveUpdatedByPackedParts()
    {
        if (MpqTests.Refused()) return;
        using var client = new TestClient();
        client.Write("Wow.exe", [1]);
        // 15000 random bytes become 20000 characters of Base64, so the unchanged member outweighs
        // the changed one.
        var big = Convert.ToBase64String(Bytes(15_000, 10));
        client.Mpq("Data/patch-4.mpq", ("Sound/Music.txt", 0, big), ("Interface/Nova.lua", 0, "old"));
        using var reference = new TestClient();
        reference.Mpq("Data/patch-4.mpq", ("Sound/Music.txt", 0, big), ("Interface/Nova.lua", 0, "new"));
        var archive = File.ReadAllBytes(Path.Combine(reference.Root, "Data/patch-4.mpq"));
        List<MpqPackedPart> parts;
        using (var stream = new MemoryStream(archive))
            parts = MpqPackedIndex.ReadRanges(stream).Select(range => new MpqPackedPart(range.Offset, TestClient.BlobOf(archive[(int)range.Offset..((int)range.Offset + range.Size)]))).ToList();
        var index = JsonSerializer.SerializeToUtf8Bytes(parts, Format.Json);
        var url = Serve("packed", [TestClient.Entry("Wow.exe", [1]),
            new GameFile("Data/patch-4.mpq", TestClient.BlobOf(archive), [], PackedIndex: TestClient.BlobOf(index))], [archive, index]);
        var reports = new List<Status>();
        using var updater = new Updater(url, TestClient.PublicPem, "", new SyncProgress(reports.Add), requireMpqMembers: true);

        await updater.Update(client.Root, CancellationToken.None, null);

        Assert.Equal(archive, File.ReadAllBytes(Path.Combine(client.Root, "Data/patch-4.mpq")));
        // The unchanged member came from the local archive.
        Assert.InRange(reports[^1].TransferTotal!.Value, 1, archive.Length / 2);
        await AssertUpToDate(updater, client.Root);
    }

    [Fact]
    public async Task PublishedArchiveIsBuiltAndMendedFromItsMembers()
    {
        if (MpqTests.Refused()) return;
        using var published = new TestClient();
        published.Write("Wow.exe", [1]);
        // Publish matches the .MPQ extension without regard to case and lists each member,
        // including both locales of Item.dbc.
        published.Mpq("Data/common.MPQ", ("Spell.dbc", 0, "spells"), ("Item.dbc", 0, "items"), ("Item.dbc", 0x419, "предметы"));
        StandIn.StandIn.Publish(published.Root, server.Folder("published"), TestClient.PrivatePem, null, server.Origin);
        using var client = new TestClient();
        using var updater = new Updater(server.Origin + "/published/", TestClient.PublicPem, "", requireMpqMembers: true);
        var release = await updater.ReadRelease(CancellationToken.None);

        // The client folder is empty, so the archive has to be built from its members.
        await updater.Update(client.Root, CancellationToken.None, null);
        Assert.True((await ClientCheck.Run(client.Root, release, null, CancellationToken.None)).IsClean);

        var changed = published.Write("changed", "spells 2"u8.ToArray());
        // Replaces Spell.dbc inside the installed archive, so the check fails and the next update
        // mends that member.
        using (var archive = MpqArchive.Open(Path.Combine(client.Root, "Data/common.MPQ"), writable: true)) archive.Add("Spell.dbc", 0, changed, replace: true);
        Assert.False((await ClientCheck.Run(client.Root, release, null, CancellationToken.None)).IsClean);
        await updater.Update(client.Root, CancellationToken.None, null);
        Assert.True((await ClientCheck.Run(client.Root, release, null, CancellationToken.None)).IsClean);
    }
}
