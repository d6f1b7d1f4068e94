/*
 * Asks Windows Hello, through UserConsentVerifier, to confirm the user. It returns a success flag
 * and a Chinese message for display instead of throwing. The rest defines plain data classes for
 * platform quota, token usage, account, auth, chat, model list and order responses.
 * PlatformQuotaDto also turns its raw token and cent counts into display strings.
 */
using Windows.Security.Credentials.UI;

namespace NovaLauncher.Services;

/// <summary>Windows Hello / Passkey 验证</summary>
public static class PasskeyService
{
    /// <summary>
    /// Checks that a verifier is available before prompting, so a missing or unset device gets a
    /// specific message instead of a failed prompt. Every outcome, including exceptions, becomes an
    /// (ok, message) pair, so callers only branch on ok.
    /// </summary>
    public static async Task<(bool ok, string message)> VerifyAsync(string message = "使用 Windows Hello 验证 Passkey")
    {
        try
        {
            var availability = await UserConsentVerifier.CheckAvailabilityAsync();
            if (availability != UserConsentVerifierAvailability.Available)
            {
                // Availability values not listed here fall through to the generic "not supported"
                // text.
                var why = availability switch
                {
                    UserConsentVerifierAvailability.DeviceNotPresent => "此设备没有可用的 Windows Hello 验证器",
                    UserConsentVerifierAvailability.NotConfiguredForUser => "请先在 Windows 设置中配置 PIN 或 Windows Hello",
                    UserConsentVerifierAvailability.DisabledByPolicy => "Windows Hello 已被系统策略禁用",
                    _ => "当前设备暂不支持 Windows Hello Passkey",
                };
                return (false, why);
            }

            // The message argument is the text shown in the Windows Hello prompt.
            var r = await UserConsentVerifier.RequestVerificationAsync(message);
            if (r == UserConsentVerificationResult.Verified) return (true, "Passkey 验证成功");
            // Results with no mapping put the enum name into the text, so unexpected outcomes can
            // still be told apart.
            var text = r switch
            {
                UserConsentVerificationResult.Canceled => "Passkey 验证已取消",
                UserConsentVerificationResult.RetriesExhausted => "验证失败次数过多，请稍后再试",
                UserConsentVerificationResult.DeviceBusy => "验证器正忙，请稍后再试",
                _ => $"Passkey 验证未通过：{r}",
            };
            return (false, text);
        }
        catch (Exception ex)
        {
            return (false, $"Passkey 验证失败：{ex.Message}");
        }
    }
}

public sealed class PlatformQuotaDto
{
    public string Plan { get; set; } = "none";
    public string PlanName { get; set; } = "未订阅";
    public bool PlanActive { get; set; }
    public long PlanTotal { get; set; }
    public long PlanUsed { get; set; }
    public long PlanRemaining { get; set; }
    public bool Unlimited { get; set; }
    public int Percent { get; set; }
    public string ExpiresAt { get; set; } = "";
    public long ExtraTokens { get; set; }
    public long TotalRemaining { get; set; }
    public long BalanceCents { get; set; }
    public int DaysLeft { get; set; }
    public bool StarterClaimed { get; set; }

    public string RemainingText => Unlimited ? "不限" : FmtTokens(PlanRemaining);
    /// <summary>
    /// A negative TotalRemaining means no limit. FmtTokens also maps negatives to "不限", so both
    /// paths agree.
    /// </summary>
    public string TotalText => TotalRemaining >= 0 ? FmtTokens(TotalRemaining) : "不限";
    /// <summary>
    /// Dividing by 100m keeps the cents, where integer division would drop them: 1234 gives
    /// "¥12.34".
    /// </summary>
    public string BalanceText => "¥" + (BalanceCents / 100m).ToString("0.00");
    /// <summary>
    /// Picks the largest unit the value reaches. 150_000_000 gives "1.5 亿", 2_345_678 gives
    /// "2.35M", 12_345 gives "12.3K" with one decimal only, and 999 stays "999".
    /// </summary>
    public static string FmtTokens(long n)
    {
        if (n < 0) return "不限";
        if (n >= 100_000_000) return (n / 100_000_000.0).ToString("0.##") + " 亿";
        if (n >= 1_000_000) return (n / 1_000_000.0).ToString("0.##") + "M";
        if (n >= 1_000) return (n / 1_000.0).ToString("0.#") + "K";
        return n.ToString();
    }
}

public sealed class PlatformUsageDto
{
    public long PromptTokens { get; set; }
    public long CompletionTokens { get; set; }
    public long TotalTokens { get; set; }
}

public sealed class PlatformMeDto
{
    public bool Ok { get; set; }
    public PlatformUserDto? User { get; set; }
    public PlatformQuotaDto? Quota { get; set; }
    public PlatformPlanDto[]? Plans { get; set; }
    /// <summary>
    /// Kept as a raw JSON element, so its shape is not fixed by this class and must be read by
    /// whoever consumes it.
    /// </summary>
    public System.Text.Json.JsonElement? Upgrade { get; set; }
    public string? Error { get; set; }
}

public sealed class PlatformAuthResult
{
    public bool Ok { get; set; }
    public string? Token { get; set; }
    public PlatformUserDto? User { get; set; }
    public string? Error { get; set; }
}

public sealed class PlatformChatResult
{
    public bool Ok { get; set; }
    public string? Reply { get; set; }
    public string? Model { get; set; }
    public bool Refused { get; set; }
    public PlatformUsageDto? Usage { get; set; }
    public PlatformQuotaDto? Quota { get; set; }
    public string? Error { get; set; }
    public bool ConfigIssue { get; set; }
    public int UpstreamStatus { get; set; }
}

public sealed class PlatformModelsDto
{
    public bool Ok { get; set; }
    public string[]? Models { get; set; }
    public string? DefaultModel { get; set; }
    public string? Error { get; set; }
}

public sealed class PlatformOrderResult
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public string? OrderId { get; set; }
    public string? PayUrl { get; set; }
    public string? Qr { get; set; }
    public bool Manual { get; set; }
    public bool Free { get; set; }
    public string? Notice { get; set; }
    public long AmountCents { get; set; }
    public string? Status { get; set; }
}

/// <summary>
/// Unlike the flat PlatformOrderResult, it nests order details in a PlatformOrderDto rather than
/// carrying OrderId, AmountCents and Status at the top level.
/// </summary>
internal sealed class PlatformOrderEnvelope
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public PlatformOrderDto? Order { get; set; }
    public string? PayUrl { get; set; }
    public string? Qr { get; set; }
    public bool Manual { get; set; }
    public bool Free { get; set; }
    public string? Notice { get; set; }
}
