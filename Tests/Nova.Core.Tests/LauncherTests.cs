/*
 * Tests GameLogin's start and credential rules, saving and loading LauncherPreferences, and
 * clearing the client's Cache folder, each in a temporary client folder.
 */
using Nova.Core;

namespace Nova.Core.Tests;

public class LauncherTests
{
    [Fact]
    public async Task PlayStartsTheClientInItsFolderAndHandsItToTheObserver()
    {
        using var client = new TestClient();
        // The executable is a shell script that writes its working folder to a temporary file and
        // then renames it, so started.txt appears only once it is complete.
        var exe = client.Write("Wow.exe", "#!/bin/sh\npwd > started.tmp && mv started.tmp started.txt\n"u8.ToArray());
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        int? observed = null;
        // The account carries a game password, so only the platform decides whether the login
        // screen is filled.
        var account = new SavedAccount("https://api.test/", "player", new string('a', 64), "secret");

        var handedOn = await GameLogin.StartObserved(client.Root, exe, account, CancellationToken.None, game => observed = game.Id);

        Assert.NotNull(observed);
        var started = Path.Combine(client.Root, "started.txt");
        // Waits up to 100 × 50 ms, five seconds in all, for the script to finish.
        for (var i = 0; i < 100 && !File.Exists(started); i++) await Task.Delay(50);
        Assert.Equal(client.Root, File.ReadAllText(started).Trim());
        // The login screen is filled only by the Windows client.
        Assert.Equal(OperatingSystem.IsWindows(), handedOn);
    }

    [Fact]
    public void CredentialsMustBeLatinWithoutSpacesAndThePasswordAtMost16()
    {
        Assert.True(GameLogin.IsCredentialFormatValid("Player1", "p@ss-W0rd!"));
        // A space, Cyrillic letters, 17 characters and an empty password each fail the check.
        Assert.False(GameLogin.IsCredentialFormatValid("Player1", "pass word"));
        Assert.False(GameLogin.IsCredentialFormatValid("Player1", "пароль"));
        Assert.False(GameLogin.IsCredentialFormatValid("Player1", new string('x', 17)));
        Assert.False(GameLogin.IsCredentialFormatValid("Player1", ""));
    }

    [Fact]
    public void PreferencesAreSavedAndReadBackAndABadFileGivesTheDefaults()
    {
        using var client = new TestClient();
        var path = Path.Combine(client.Root, "settings", "preferences.json");
        // A file that does not exist gives the defaults.
        Assert.False(LauncherPreferences.Load(path).CloseToTray);

        new LauncherPreferences { CloseToTray = true, MinimizeOnPlay = false, ClearCacheOnPlay = true }.Save(path);
        var read = LauncherPreferences.Load(path);
        // RestoreOnGameExit keeps its default of true and StartWithWindows its default of false.
        Assert.Equal((true, false, true, true, false), (read.CloseToTray, read.MinimizeOnPlay, read.ClearCacheOnPlay, read.RestoreOnGameExit, read.StartWithWindows));
        // Save leaves no temporary file beside the preferences.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!));

        File.WriteAllText(path, "{ not json");
        Assert.False(LauncherPreferences.Load(path).CloseToTray);
    }

    [Fact]
    public void ClearCacheRemovesOnlyTheCacheFolder()
    {
        using var client = new TestClient();
        client.Write("Cache/WDB/enUS/creaturecache.wdb", [1]);
        client.Write("WTF/Config.wtf", [2]);
        ClientPreferences.ClearCache(client.Root);
        Assert.False(Directory.Exists(Path.Combine(client.Root, "Cache")));
        Assert.True(File.Exists(Path.Combine(client.Root, "WTF/Config.wtf")));
        // A second call, with no Cache folder left, must not throw.
        ClientPreferences.ClearCache(client.Root);
    }
}
