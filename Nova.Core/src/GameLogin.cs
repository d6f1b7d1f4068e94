using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Nova.Core;

/// <summary>
/// The account that the launcher keeps between starts. GamePassword is set after the first
/// login handed on to the game.
/// </summary>
public sealed record SavedAccount(string Api, string Username, string Session, string? GamePassword);

/// <summary>
/// Starts the game client and, on Windows, hands the saved account to its login screen.
/// </summary>
public static class GameLogin
{
    const uint KeyDown = 0x0100, KeyUp = 0x0101, Char = 0x0102, Tab = 0x09, Return = 0x0D;

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool PostMessageW(nint window, uint message, nint wParam, nint lParam);

    /// <summary>
    /// Latin letters, digits and symbols without spaces; the password box takes at most 16.
    /// </summary>
    public static bool IsCredentialFormatValid(string username, string password) =>
        username.Length > 0 && password.Length is > 0 and <= 16 && (username + password).All(c => c is > ' ' and <= '~');

    /// <summary>
    /// The login screen can be filled only in the Windows client, found in root.
    /// </summary>
    public static bool SupportsNativeLogin(string root) =>
        OperatingSystem.IsWindows() && (File.Exists(Path.Combine(root, "Wow.exe")) || File.Exists(Path.Combine(root, "Nova.exe")));

    /// <summary>
    /// Starts exe in root and hands the process to observe. True when the account's name and game
    /// password were given to the client's login screen.
    /// </summary>
    public static async Task<bool> StartObserved(string root, string exe, SavedAccount? account, CancellationToken ct, Action<Process> observe)
    {
        using var game = Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = root, UseShellExecute = false })
            ?? throw new IOException("Не удалось запустить игру.");
        observe(game);
        if (account is not { GamePassword: { Length: > 0 } password } || !SupportsNativeLogin(root)) return false;
        // The login screen takes input once the client's window exists and its message loop is idle.
        while (true)
        {
            game.Refresh();
            if (game.HasExited) return false;
            if (game.MainWindowHandle != 0 && game.WaitForInputIdle(0)) break;
            await Task.Delay(500, ct);
        }
        var window = game.MainWindowHandle;
        void Key(uint key) { PostMessageW(window, KeyDown, (nint)key, 0); PostMessageW(window, KeyUp, (nint)key, 0); }
        foreach (var c in account.Username) PostMessageW(window, Char, c, 0);
        Key(Tab);
        foreach (var c in password) PostMessageW(window, Char, c, 0);
        Key(Return);
        return true;
    }
}
