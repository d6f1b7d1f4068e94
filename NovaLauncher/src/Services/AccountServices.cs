/*
 * Builds offline player accounts and holds the data shapes for the online login chain. OfflineUuid
 * hashes the player name with MD5, sets the version and variant bits, and formats the digest as a
 * dashed UUID, so a given name always maps to the same id. CreateOffline wraps that id in an
 * Account, and NormalizeUuid reformats ids that may lack hyphens.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using NovaLauncher.Models;

namespace NovaLauncher.Services;

/// <summary>离线账户。</summary>
public static class OfflineAccountHelper
{
    /// <summary>根据名称生成固定的离线 UUID。</summary>
    public static string OfflineUuid(string name)
    {
        using var md5 = System.Security.Cryptography.MD5.Create();
        var hash = md5.ComputeHash(Encoding.UTF8.GetBytes("OfflinePlayer:" + name));
        hash[6] = (byte)((hash[6] & 0x0F) | 0x30); // v3
        // Forces the top two bits of byte 8 to binary 10, the RFC 4122 variant, so the digest
        // reads as a standard name-based UUID.
        hash[8] = (byte)((hash[8] & 0x3F) | 0x80);
        var hex = HexCompat.ToHexString(hash).ToLowerInvariant();
        // Slices the 32 lowercase hex characters into the 8-4-4-4-12 groups of a UUID.
        return $"{hex[..8]}-{hex[8..12]}-{hex[12..16]}-{hex[16..20]}-{hex[20..]}";
    }

    /// <summary>规整 UUID 输出格式，兼容无连字符输入。</summary>
    public static string NormalizeUuid(string? uuid)
    {
        if (uuid.IsNullOrEmpty()) return "";
        // Keeps only hex digits, so hyphens, braces and spaces drop out before the length check.
        var hex = new string(uuid.Where(Uri.IsHexDigit).ToArray()).ToLowerInvariant();
        // Anything that does not yield exactly 32 hex digits is returned trimmed and lowercased,
        // not reformatted.
        if (hex.Length != 32) return uuid.Trim().ToLowerInvariant();
        return $"{hex[..8]}-{hex[8..12]}-{hex[12..16]}-{hex[16..20]}-{hex[20..]}";
    }

    public static Account CreateOffline(string name)
    {
        var uuid = OfflineUuid(name);
        return new Account
        {
            Name = name,
            Uuid = uuid,
            Type = "offline",
            AccessToken = "0",
            AvatarUrl = "https://crafatar.com/avatars/" + uuid + "?size=48"
        };
    }
}

/// <summary>
/// 微软登录结果。
/// </summary>
public class MsaLoginResult
{
    public bool Success { get; set; }
    public string Error { get; set; } = "";
    public Account? Account { get; set; }
}

// ---------- Xbox / Minecraft 授权链响应模型 ----------

internal class XblAuthResponse
{
    [JsonPropertyName("Token")]
    public string Token { get; set; } = "";
    [JsonPropertyName("DisplayClaims")]
    public XblClaims? Claims { get; set; }
}

internal class XblClaims
{
    [JsonPropertyName("xui")]
    public List<XblUser>? Users { get; set; }
}
