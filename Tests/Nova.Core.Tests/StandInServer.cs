using Microsoft.AspNetCore.Builder;
using Nova.Core;

namespace Nova.Core.Tests;

[CollectionDefinition("stand-in")]
public class StandInCollection : ICollectionFixture<StandInServer>;

/// <summary>
/// The stand-in server on loopback HTTPS, publishing a small client and a launcher build (revision
/// 2, LauncherBuild) signed with the test key.
/// Release folders of the tests go below Root and are reached at Origin + their folder.
/// </summary>
public sealed class StandInServer : IAsyncLifetime
{
    readonly TestClient host = new(), client = new();
    WebApplication? app;
    public const string LauncherBuild = "launcher build 2";
    public string Root => host.Root;
    public string Origin { get; private set; } = "";

    public async Task InitializeAsync()
    {
        client.Write("Wow.exe", [1, 2, 3]);
        client.Write("Data/common.dat", [4, 5]);
        var key = host.Write("keys/release.key", System.Text.Encoding.ASCII.GetBytes(TestClient.PrivatePem));
        var launcher = host.Write("build/NovaLauncher.exe", System.Text.Encoding.ASCII.GetBytes(LauncherBuild));
        app = StandIn.StandIn.Create(["--urls", "https://127.0.0.1:0", "--Logging:LogLevel:Default", "Warning",
            "--Certificate", Path.Combine(AppContext.BaseDirectory, "loopback.crt"), "--CertificateKey", Path.Combine(AppContext.BaseDirectory, "loopback.key"),
            "--Root", Path.Combine(Root, "site"), "--Client", client.Root, "--PrivateKey", key, "--Configuration", Path.Combine(Root, "launcher.json"),
            "--Launcher", launcher, "--LauncherRevision", "2", "--LauncherVersion", "1.1.0"]);
        await app.StartAsync();
        Origin = app.Urls.First();
    }

    /// <summary>A release folder served at Origin/name/.</summary>
    public string Folder(string name) => Directory.CreateDirectory(Path.Combine(Root, "site", name)).FullName;

    public async Task DisposeAsync()
    {
        if (app is not null) await app.DisposeAsync();
        host.Dispose();
        client.Dispose();
    }
}
