using System.Text.Json;
using Meziantou.Framework.Win32;
using Nova.Core;

namespace Nova.Launcher;

/// <summary>
/// Keeps the saved account in the Windows credential store, under the key the window passes.
/// </summary>
static class AccountVault
{
    public static SavedAccount? Load(string key)
    {
        var credential = CredentialManager.ReadCredential(key);
        if (credential?.Password is not { } secret) return null;
        try { return JsonSerializer.Deserialize<SavedAccount>(secret, Format.Json); }
        catch (JsonException) { return null; }
    }

    public static void Save(SavedAccount account, string key) =>
        CredentialManager.WriteCredential(key, account.Username, JsonSerializer.Serialize(account, Format.Json), CredentialPersistence.LocalMachine);

    public static void Clear(string key) => CredentialManager.TryDeleteCredential(key);
}
