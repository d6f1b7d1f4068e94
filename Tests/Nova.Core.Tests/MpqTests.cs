/*
 * Tests MpqArchive, ClientCheck on archives, and MpqPackedIndex, using MPQ files that
 * TestClient.Mpq writes. It covers member comparison per locale, growing an archive with its
 * missing members, and packed ranges that cover an archive exactly. On processors other than x86
 * and x64, each test only checks that opening is refused.
 */
using System.Runtime.InteropServices;
using Nova.Core;

namespace Nova.Core.Tests;

public class MpqTests
{
    /// <summary>
    /// Two entries share a name and differ only in locale, so a check must tell them apart by name
    /// and locale together.
    /// </summary>
    static readonly (string, uint, string)[] Members =
    [
        ("Interface/FrameXML/Nova.lua", 0, "print('nova')"),
        ("Sound/Greeting.txt", 0, "hello"),
        ("Sound/Greeting.txt", 0x419, "привет"),
    ];

    /// <summary>
    /// MpqArchive refuses other processors than x86 and x64; there the MPQ tests expect exactly
    /// that refusal.
    /// </summary>
    internal static bool Refused()
    {
        if (RuntimeInformation.ProcessArchitecture is Architecture.X64 or Architecture.X86) return false;
        // Opening even a missing file must throw PlatformNotSupportedException, and the calling
        // test then returns.
        Assert.Throws<PlatformNotSupportedException>(() => MpqArchive.Open("none.mpq"));
        return true;
    }

    /// <summary>
    /// The archive's blob is hashed from the file on disk at the time of the call, and its members
    /// are listed for the check.
    /// </summary>
    static Manifest Release(TestClient client, List<MpqMember> members) => TestClient.Release(
    [
        TestClient.Entry("Wow.exe", [1]),
        new GameFile("Data/patch-4.mpq", TestClient.BlobOf(File.ReadAllBytes(Path.Combine(client.Root, "Data/patch-4.mpq"))), [], members),
    ]);

    [Fact]
    public async Task ClientCheckComparesAnArchiveByItsMembersInEachLocale()
    {
        if (Refused()) return;
        using var client = new TestClient();
        client.Write("Wow.exe", [1]);
        // Mpq writes the archive and returns the member list used as the expectation.
        var members = client.Mpq("Data/patch-4.mpq", Members);
        var release = Release(client, members);
        Assert.True((await ClientCheck.Run(client.Root, release, null, CancellationToken.None)).IsClean);

        // The two locales of one name swapped, one member changed, one member missing.
        client.Mpq("Data/patch-4.mpq", ("Interface/FrameXML/Nova.lua", 0, "print('nova')"), ("Sound/Greeting.txt", 0, "привет"), ("Sound/Greeting.txt", 0x419, "hello"));
        // Each variant keeps the release fixed and must report the archive as changed.
        Assert.Equal(["Data/patch-4.mpq"], (await ClientCheck.Run(client.Root, release, null, CancellationToken.None)).Changed);
        client.Mpq("Data/patch-4.mpq", ("Interface/FrameXML/Nova.lua", 0, "print('NOVA')"), ("Sound/Greeting.txt", 0, "hello"), ("Sound/Greeting.txt", 0x419, "привет"));
        Assert.Equal(["Data/patch-4.mpq"], (await ClientCheck.Run(client.Root, release, null, CancellationToken.None)).Changed);
        client.Mpq("Data/patch-4.mpq", ("Sound/Greeting.txt", 0, "hello"), ("Sound/Greeting.txt", 0x419, "привет"));
        Assert.Equal(["Data/patch-4.mpq"], (await ClientCheck.Run(client.Root, release, null, CancellationToken.None)).Changed);
    }

    [Fact]
    public async Task ArchiveIsGrownWithReservedSlotsAndMissingMembersAdded()
    {
        if (Refused()) return;
        using var client = new TestClient();
        // The expected member list comes from a full archive, which is then rewritten to hold only
        // the first member.
        var expected = client.Mpq("Data/patch-4.mpq", Members);
        client.Mpq("Data/patch-4.mpq", Members[..1]);
        var path = Path.Combine(client.Root, "Data/patch-4.mpq");

        using (var archive = MpqArchive.Open(path))
        {
            Assert.True(archive.Contains("Interface/FrameXML/Nova.lua", 0));
            Assert.False(archive.Contains("Sound/Greeting.txt", 0x419));
            // Both locales of Sound/Greeting.txt are reported, in the order of the expected list.
            Assert.Equal(expected[1..], await archive.FindChanges(expected, CancellationToken.None));
        }
        // As InstallMpq does: room for the missing members, then each added from its download.
        var sources = Members[1..].Select((member, i) => client.Write($"parts/{i}.part", System.Text.Encoding.UTF8.GetBytes(member.Item3))).ToList();
        using (var archive = MpqArchive.Open(path, writable: true))
        {
            // Two slots are reserved before the two members are added from their part files.
            archive.Reserve(2);
            for (var i = 0; i < sources.Count; i++) archive.Add(expected[i + 1].Path, expected[i + 1].Locale, sources[i], true);
        }
        using (var archive = MpqArchive.Open(path))
            Assert.Empty(await archive.FindChanges(expected, CancellationToken.None));
    }

    [Fact]
    public async Task PackedRangesTileTheWholeArchive()
    {
        if (Refused()) return;
        using var client = new TestClient();
        client.Mpq("Data/patch-4.mpq", Members);
        var path = Path.Combine(client.Root, "Data/patch-4.mpq");
        await using (var source = File.OpenRead(path))
        {
            var ranges = MpqPackedIndex.ReadRanges(source);
            // Each range starts where the previous one ends, running from offset 0 to the file's
            // length, so nothing is skipped or overlapped.
            Assert.Equal(0, ranges[0].Offset);
            for (var i = 1; i < ranges.Count; i++) Assert.Equal(ranges[i - 1].Offset + ranges[i - 1].Size, ranges[i].Offset);
            Assert.Equal(source.Length, ranges[^1].Offset + ranges[^1].Size);
            // Three members and the listfile are packed entries between the header and the tables.
            Assert.True(ranges.Count >= 5);
        }
        // An archive cut short no longer matches the size its header states.
        await using (var cut = File.Open(path, FileMode.Open)) cut.SetLength(cut.Length - 1);
        await using (var source = File.OpenRead(path))
            Assert.Throws<InvalidDataException>(() => MpqPackedIndex.ReadRanges(source));
    }
}
