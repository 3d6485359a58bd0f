/*
 * Plain result objects that the client fills from server replies. Most carry a Success flag and an
 * Error text, and some add a User, payment data or media details. A few expose derived Effective*
 * properties, so callers read one combined value instead of checking the raw fields themselves.
 */
namespace BrariNia.Models;

public class LoginResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? Code { get; set; }
    public string? Token { get; set; }
    public User? User { get; set; }
}

/// <summary>
/// Adds no members; SMS login replies have the same shape as LoginResult.
/// </summary>
public class SmsLoginResult : LoginResult
{
}

public class SmsResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? Message { get; set; }
}

/// <summary>
/// Same shape as SmsResult, kept as its own type for password-reset replies.
/// </summary>
public class PasswordResetResult : SmsResult
{
}

public class RegisterPaymentStatusResult
{
    public bool Success { get; set; }
    public bool Paid { get; set; }
    public string? Error { get; set; }
}

public class SessionVerifyResult
{
    public bool Valid { get; set; }
    public string? Error { get; set; }
    public string? Code { get; set; }
    public User? User { get; set; }
}

public class AudioLeaseResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Success and Ok are separate flags; nothing here ties one to the other.
    /// </summary>
    public bool Ok { get; set; }
    public string? Payload { get; set; }
    public string? Signature { get; set; }
    /// <summary>Unix 秒。</summary>
    public long ExpiresAt { get; set; }
    public string? Error { get; set; }
    public string? Code { get; set; }
}

public class UpdateResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? Avatar { get; set; }
}

public class ClientDashboardResult
{
    public bool Success { get; set; }
    /// <summary>
    /// ServerTime and ServerVersion start as empty strings rather than null when the reply omits
    /// them.
    /// </summary>
    public string ServerTime { get; set; } = string.Empty;
    public string ServerVersion { get; set; } = string.Empty;
    public int TotalMembers { get; set; }
    public int ActiveMembers { get; set; }
    public string? Announcement { get; set; }
    public User? User { get; set; }
}

public class PaymentInfo
{
    public bool AlipayEnabled { get; set; }
    public bool WechatpayEnabled { get; set; }
    public bool OnlinePaymentEnabled { get; set; }
    public string Wechat { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string WechatQrCode { get; set; } = string.Empty;

    public bool EffectiveAlipayEnabled => AlipayEnabled;
    public bool EffectiveWechatpayEnabled => WechatpayEnabled;
    /// <summary>
    /// Online payment counts as on if any of the three flags is set; for example,
    /// OnlinePaymentEnabled false with AlipayEnabled true gives true.
    /// </summary>
    public bool EffectiveOnlinePaymentEnabled => OnlinePaymentEnabled || AlipayEnabled || WechatpayEnabled;
}

public class MembershipPaymentResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public bool Paid { get; set; }
    /// <summary>
    /// Defaults to true, so a reply that omits the field is read as still needing payment.
    /// </summary>
    public bool PaymentRequired { get; set; } = true;
    public string? OrderNo { get; set; }
    public string? PaymentUrl { get; set; }

    /// <summary>
    /// Gives an empty string instead of null when no order number came back.
    /// </summary>
    public string EffectiveOrderNo => OrderNo ?? string.Empty;

    /// <summary>订单按所选渠道创建，服务端返回的即该渠道的支付页。</summary>
    public string? GetEffectivePaymentUrl(string payType) => PaymentUrl;
}

public class PaymentStatusResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public bool Paid { get; set; }
    public string? Status { get; set; }
}

public class PhoneCameraSessionResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
}

public class MembershipPricingResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public MembershipPricingData? Data { get; set; }
}

public class MembershipPricingData
{
    /// <summary>
    /// Keyed by plan name as the server sends it; it starts empty so lookups need no null check.
    /// </summary>
    public Dictionary<string, MembershipPriceQuote> Plans { get; set; } = new();
}

public class MembershipPriceQuote
{
    /// <summary>
    /// Amount stays as the text the server sent and must be parsed before any arithmetic.
    /// </summary>
    public string Amount { get; set; } = string.Empty;
    public bool Enabled { get; set; }
    public int DownloadLimit { get; set; }
}

internal class VideoSettlementResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// Remaining, Limit, Balance and TrialRemaining are nullable, so a missing value stays distinct
    /// from zero.
    /// </summary>
    public int BillingUserId { get; set; }
    public int? Remaining { get; set; }
    public int? Limit { get; set; }
    public decimal? Balance { get; set; }
    public int? TrialRemaining { get; set; }
}

public class AdminLookupResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
}

public class AdminContactInfo
{
    public string Phone { get; set; } = string.Empty;
    public string Wechat { get; set; } = string.Empty;
    public string AdminName { get; set; } = string.Empty;
    public string WechatQr { get; set; } = string.Empty;
    public string AlipayQr { get; set; } = string.Empty;
}

public class AdminContactWrapper
{
    /// <summary>
    /// The contact details arrive nested under Data rather than at the top level of the reply.
    /// </summary>
    public AdminContactInfo? Data { get; set; }
}

public class DouyinVideoResolveResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? Title { get; set; }
    /// <summary>
    /// CoverUrl, PreviewUrl and DownloadUrl start as empty strings, while Title and Extension may
    /// be null; FileSize and Duration stay 0 when absent.
    /// </summary>
    public string CoverUrl { get; set; } = string.Empty;
    public string PreviewUrl { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
    public string? Extension { get; set; }
    public long FileSize { get; set; }
    public int Duration { get; set; }
}
