using System.Security.Cryptography;
using Nova.Core;

namespace Nova.Core.Tests;

/// <summary>
/// A client folder made by a test, its release files and a signing key pair.
/// </summary>
sealed class TestClient : IDisposable
{
    public static readonly RSA Key = RSA.Create(2048);
    public static string PrivatePem => Key.ExportPkcs8PrivateKeyPem();
    public static string PublicPem => Key.ExportSubjectPublicKeyInfoPem();

    public string Root { get; } = Directory.CreateTempSubdirectory("nova-test-").FullName;

    public static Blob BlobOf(byte[] bytes)
    {
        var sha = Convert.ToHexStringLower(SHA256.HashData(bytes));
        return new Blob(sha, bytes.Length, "objects/" + sha);
    }

    public string Write(string relative, byte[] bytes)
    {
        var path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>A release of the given files, signed and read back as the launcher reads it.</summary>
    public static Manifest Release(IEnumerable<GameFile> files, long revision = 1, bool cleanUnknownMpq = false) =>
        Format.Verify(Format.Sign(new Manifest(1, revision, "3.3.5", files.ToList(), cleanUnknownMpq), PrivatePem), PublicPem);

    public static GameFile Entry(string path, byte[] bytes) => new(path, BlobOf(bytes), []);

    /// <summary>
    /// An MPQ archive at relative made with MpqArchive, and its members as a release lists them.
    /// </summary>
    public List<MpqMember> Mpq(string relative, params (string Path, uint Locale, string Content)[] members)
    {
        var path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.Delete(path);
        var listed = new List<MpqMember>();
        using (var archive = MpqArchive.Create(path, (uint)members.Length + 2))
            foreach (var (name, locale, content) in members)
            {
                var bytes = System.Text.Encoding.UTF8.GetBytes(content);
                var source = Write(".source/" + Guid.NewGuid().ToString("N"), bytes);
                archive.Add(name, locale, source);
                listed.Add(new MpqMember(name, BlobOf(bytes), locale));
            }
        Directory.Delete(Path.Combine(Root, ".source"), true);
        return listed;
    }

    public void Dispose()
    {
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
